/*
 * Declares the retained workspace phases and two contracts: a read-only session view and a
 * participant that suspends and rebinds to a station session.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;
namespace SELNOLIA.Desktop.Services;
internal enum RetainedWorkspacePhase{Active,Suspending,Locked,Restoring,Faulted,Closed}
internal interface IDesktopSessionView{int UserId{get;}string DisplayName{get;}}
internal interface IRemoteWorkspaceParticipant{Task SuspendAsync(CancellationToken cancellation);Task RebindAsync(SELNOLIA.LocalClient.StationDesktopSession session,CancellationToken cancellation);}
