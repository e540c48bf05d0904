/*
 * A contract with one method, CreateLoginAfterSignOut, which returns a LoginWindow.
 */
using SELNOLIA.Desktop.Views;
namespace SELNOLIA.Desktop.Services;
internal interface IDesktopSignOutWorkflow{LoginWindow CreateLoginAfterSignOut();}
