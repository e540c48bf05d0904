/*
 * Declares LoginUpdateState, six values from NotChecked through InstallerStarted and Aborted.
 */
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;
namespace SELNOLIA.Desktop.Services;
public enum LoginUpdateState{NotChecked,Checking,Allowed,UpdateRequired,InstallerStarted,Aborted}
