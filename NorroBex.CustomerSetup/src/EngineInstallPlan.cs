/*
 * Four named engine install plans, with no logic here choosing among them.
 */
using Microsoft.Win32;
using System.ServiceProcess;
using System.Windows;

namespace NorroBex.CustomerSetup;

public enum EngineInstallPlan { Fresh, Reuse, Replace, ForeignConflict }
