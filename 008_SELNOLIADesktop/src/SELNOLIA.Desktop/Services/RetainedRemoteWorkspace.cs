/*
 * Keeps in-memory state of type T alive while a remote session is locked and later unlocked,
 * guarded by a phase machine: Active, Suspending, Locked, Restoring, then Active again, with
 * Faulted and Closed as exits. SuspendAsync hides the state through conceal, disposes the session
 * and waits for every participant to suspend. ResumeAsync accepts a new session only if its scope
 * matches the original one, rebinds each participant in turn, then reveals the state. The
 * semaphore allows one transition at a time, while Dispose can close the workspace from any phase
 * without taking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

internal sealed class RetainedRemoteWorkspace<T> : IDisposable where T : class
{
 readonly IReadOnlyList<IRemoteWorkspaceParticipant> participants;
 readonly Action<T> conceal,reveal;
 readonly SemaphoreSlim transition=new(1,1);
 readonly StationWorkspaceScope scope;
 T? retained;
 StationDesktopSession? session;
 int phase;
 /// <summary>
 /// The phase is read through Volatile because Dispose changes it with Interlocked outside the
 /// semaphore.
 /// </summary>
 internal RetainedWorkspacePhase Phase=>(RetainedWorkspacePhase)Volatile.Read(ref phase);
 internal T Current=>Phase==RetainedWorkspacePhase.Active
  ?retained??throw new UnauthorizedAccessException("Workspace is not authenticated.")
  :throw new UnauthorizedAccessException("Workspace is not authenticated.");
 internal RetainedRemoteWorkspace(T state,StationDesktopSession session,IEnumerable<IRemoteWorkspaceParticipant> participants,Action<T> conceal,Action<T> reveal)
 {
  retained=state??throw new ArgumentNullException(nameof(state));
  this.session=session??throw new ArgumentNullException(nameof(session));
  // The scope captured here is the one every candidate session passed to ResumeAsync must match.
  _=session.Snapshot;scope=session.Scope;
  if(scope.BusinessScope is null)throw new UnauthorizedAccessException("Workspace requires a verified business binding.");
  this.participants=participants?.ToArray()??throw new ArgumentNullException(nameof(participants));
  if(this.participants.Any(p=>p is null))throw new ArgumentException("Invalid workspace participant.");
  this.conceal=conceal??throw new ArgumentNullException(nameof(conceal));this.reveal=reveal??throw new ArgumentNullException(nameof(reveal));
 }
 internal async Task SuspendAsync(CancellationToken cancellation)
 {
  await transition.WaitAsync(cancellation);
  try
  {
   // Suspending an already locked workspace does nothing. Any phase other than Active or Locked
   // throws.
   if(Phase==RetainedWorkspacePhase.Locked)return;
   RequirePhase(RetainedWorkspacePhase.Active);
   SetPhase(RetainedWorkspacePhase.Suspending);
   try
   {
    conceal(retained!);
    session?.Dispose();session=null;
    await DrainAsync(cancellation);
    // The phase is checked again after the await. If Dispose set Closed meanwhile, this throws,
    // and the catch leaves Closed in place.
    RequirePhase(RetainedWorkspacePhase.Suspending);
    SetPhase(RetainedWorkspacePhase.Locked);
   }
   catch
   {
    session?.Dispose();session=null;
    if(Phase!=RetainedWorkspacePhase.Closed)SetPhase(RetainedWorkspacePhase.Faulted);
    throw;
   }
  }
  finally
  {
   transition.Release();
  }
 }
 internal async Task ResumeAsync(StationDesktopSession candidate,CancellationToken cancellation)
 {
  ArgumentNullException.ThrowIfNull(candidate);
  await transition.WaitAsync(cancellation);
  // owned becomes true only after the Locked check passes. A candidate rejected because the
  // workspace was not Locked is therefore not disposed here.
  bool owned=false,resumed=false;
  try
  {
   RequirePhase(RetainedWorkspacePhase.Locked);owned=true;
   scope.RequireMatch(candidate.Scope);await candidate.InspectAccessAsync(cancellation);
   RequirePhase(RetainedWorkspacePhase.Locked);SetPhase(RetainedWorkspacePhase.Restoring);
   // Rechecking the phase after each participant stops the rebind loop if Dispose ran
   // concurrently.
   foreach(var p in participants){await p.RebindAsync(candidate,cancellation).WaitAsync(cancellation);RequirePhase(RetainedWorkspacePhase.Restoring);}
   await candidate.InspectAccessAsync(cancellation);
   RequirePhase(RetainedWorkspacePhase.Restoring);
   session=candidate;SetPhase(RetainedWorkspacePhase.Active);
   reveal(retained!);
   resumed=true;
  }
  catch
  {
   // Rollback runs only when this call had moved the phase forward. It conceals the state again
   // and drains participants, capped at 10 seconds. It returns to Locked, or to Faulted if that
   // drain fails.
   if((Phase==RetainedWorkspacePhase.Active||Phase==RetainedWorkspacePhase.Restoring)&&owned)
   {
    candidate.Dispose();session=null;
    try{conceal(retained!);using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));await DrainAsync(timeout.Token);if(Phase!=RetainedWorkspacePhase.Closed)SetPhase(RetainedWorkspacePhase.Locked);}catch{if(Phase!=RetainedWorkspacePhase.Closed)SetPhase(RetainedWorkspacePhase.Faulted);}
   }
   throw;
  }
  finally
  {
   // The candidate is disposed on every failure once owned. On success it becomes the session and
   // is disposed later by SuspendAsync or Dispose.
   if(owned&&!resumed)candidate.Dispose();
   transition.Release();
  }
 }
 Task DrainAsync(CancellationToken cancellation)=>Task.WhenAll(participants.Select(p=>DrainOneAsync(p,cancellation))).WaitAsync(cancellation);
 async Task DrainOneAsync(IRemoteWorkspaceParticipant participant,CancellationToken cancellation)=>await participant.SuspendAsync(cancellation);
 void RequirePhase(RetainedWorkspacePhase expected){if(Phase!=expected)throw new InvalidOperationException("Workspace transition is not available.");}
 void SetPhase(RetainedWorkspacePhase value)=>Volatile.Write(ref phase,(int)value);
 public void Dispose()
 {
  // Interlocked.Exchange turns a second Dispose call into a no-op.
  if(Interlocked.Exchange(ref phase,(int)RetainedWorkspacePhase.Closed)==(int)RetainedWorkspacePhase.Closed)return;
  try{if(retained is not null)conceal(retained);}finally{session?.Dispose();session=null;retained=null;}
 }
}
