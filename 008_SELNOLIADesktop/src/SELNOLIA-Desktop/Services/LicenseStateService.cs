/*
 * Decides whether a signed license grant is active on this machine and guards it against the
 * system clock being moved backwards. The state file holds the signed grant and a last-seen time,
 * encrypted for the whole machine. A separate clock file holds the same kind of high-water time,
 * encrypted for the current user. ObtenerEstado re-verifies the stored grant on every call and
 * moves both times forward. Activar verifies a new grant and writes both files. Each status result
 * is built by Status, or by Inactive when there is no usable grant.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELNOLIA.Security.Licensing;
using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;
public sealed class LicenseStateService
{ private readonly string _stateFile,_clockFile; private readonly Func<DateTime>_utcNow;private readonly Func<string>_hardwareId;private readonly Func<string,string,DateTimeOffset,LicenseGrant>_verify;
 /// <summary>
 /// The state file sits in machine-wide application data and the clock file in per-user local data,
 /// so each has its own copy of the high-water time.
 /// </summary>
 public LicenseStateService():this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SELNOLIA","Licensing","license-state-v3.bin"),()=>DateTime.UtcNow,()=>new LicenciaService().ObtenerEquipoId(),new SignedLicenseService().ValidateGrant,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WELNETIX BIOS","SELNOLIA Enterprise","Licensing","clock-v3.bin")){}
 private LicenseStateService(string stateFile,Func<DateTime>utcNow,Func<string>hardwareId,Func<string,string,DateTimeOffset,LicenseGrant>verify,string clockFile){_stateFile=stateFile;_utcNow=utcNow;_hardwareId=hardwareId;_verify=verify;_clockFile=clockFile;}
 public EstadoLicenciaModel ObtenerEstado()
 {if(!File.Exists(_stateFile))return Inactive("Se requiere una concesion firmada. Las licencias anteriores deben migrarse con WELNETIX BIOS conservando su vencimiento; prueba gratuita: 10 dias.");
  try{var now=_utcNow().ToUniversalTime();
   // Any read, decrypt, parse or verify failure in this block is caught below and reported as
   // inactive; no trial is granted.
   var state=Read<State>(_stateFile,DataProtectionScope.LocalMachine);
   var grant=_verify(state.SignedGrant,_hardwareId(),now);
   // The high-water time is the later of the state's time and the clock file's time, so deleting
   // or rolling back one file alone does not lower it.
   var lastSeen=ReadHighWater(state.LastSeenUtc);
   var runtimeClock=LicenseRuntimeClock.ForState(_stateFile);
   if(!runtimeClock.Observe(now,out var monotonicUtc))return Status(grant,false,true,"Se detecto retroceso del reloj durante la ejecucion. Corrija la fecha o solicite recuperacion autorizada.");
   if(monotonicUtc>lastSeen)lastSeen=monotonicUtc;
   // A five-minute tolerance applies. With lastSeen at 12:00, a clock reading of 11:56 passes and
   // 11:54 is reported as tampering.
   if(lastSeen!=DateTime.MinValue && now<lastSeen.AddMinutes(-5))return Status(grant,false,true,"Se detecto retroceso del reloj. Corrija la fecha o solicite recuperacion autorizada.");
   // Saves only when the high-water time rose above the stored value or the clock moved forward;
   // updated is the later of now and lastSeen. The clock file is written before the state.
   if(lastSeen>state.LastSeenUtc || now>lastSeen){var updated=now>lastSeen?now:lastSeen;SaveClock(updated);SaveState(state with{LastSeenUtc=updated});}
   // The period check uses the later of now and the monotonic reading, so a small rollback inside
   // the tolerance cannot bring an expired grant back into its period.
   var evaluationUtc=now>monotonicUtc?now:monotonicUtc;
   var valid=LicensePeriodPolicy.IsActive(grant,new DateTimeOffset(evaluationUtc));
   return Status(grant,valid,false,valid?"Licencia firmada vigente. No requiere conexion a internet hasta su vencimiento.":"Licencia fuera de su periodo firmado. Solicite activacion o renovacion.");
  }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidOperationException or ArgumentException)
  {return Inactive("No se pudo validar la concesion firmada. No se concede una prueba nueva. Contacte a soporte WELNETIX BIOS.");}
 }
 /// <summary>
 /// Unlike ObtenerEstado, this method lets exceptions reach the caller; there is no catch.
 /// </summary>
 public EstadoLicenciaModel Activar(string signedGrant)
 {var nowReal=_utcNow().ToUniversalTime();var grant=_verify(signedGrant,_hardwareId(),nowReal);var validFrom=DateTimeOffset.FromUnixTimeSeconds(grant.ValidFromUnix).UtcDateTime;var expires=DateTimeOffset.FromUnixTimeSeconds(grant.ExpiresUnix).UtcDateTime;
  if(nowReal<validFrom || nowReal>=expires)throw new InvalidOperationException("La licencia no esta dentro de su periodo firmado."); 
  // Starts from the clock file alone and ignores any existing state, so reinstalling or replacing
  // the state cannot reset the high-water time.
  var lastSeen=ReadHighWater(DateTime.MinValue);
  if(!LicenseRuntimeClock.ForState(_stateFile).Observe(nowReal,out var monotonicUtc))throw new InvalidOperationException("Corrija la fecha del equipo antes de activar. No se reinicia el reloj monotono.");
  if(monotonicUtc>lastSeen)lastSeen=monotonicUtc;
  if(lastSeen!=DateTime.MinValue && nowReal<lastSeen.AddMinutes(-5))throw new InvalidOperationException("Corrija la fecha del equipo antes de activar. No se reinicia la proteccion de reloj.");
  // Rejects a grant whose expiry is at or before the high-water time, even when the current clock
  // is still inside its period.
  if(lastSeen>=expires)throw new InvalidOperationException("La licencia ya alcanzo su vencimiento. La tolerancia del reloj no extiende su vigencia.");
  var anchor=nowReal>lastSeen?nowReal:lastSeen;
  SaveClock(anchor);
  SaveState(new State(signedGrant.Trim(),anchor));return Status(grant,true,false,"Concesion firmada activada; el vencimiento no cambia al reinstalar.");}
 private DateTime ReadHighWater(DateTime localSeen)
 { if(!File.Exists(_clockFile))return localSeen;var anchor=Read<ClockAnchor>(_clockFile,DataProtectionScope.CurrentUser);return anchor.LastSeenUtc>localSeen?anchor.LastSeenUtc:localSeen; }
 private void SaveClock(DateTime now){ Write(_clockFile,new ClockAnchor(now),DataProtectionScope.CurrentUser); }
 private void SaveState(State state) { Write(_stateFile,state,DataProtectionScope.LocalMachine); }
 private sealed record State(string SignedGrant,DateTime LastSeenUtc); private sealed record ClockAnchor(DateTime LastSeenUtc);
 private static readonly byte[] Entropy=SHA256.HashData(Encoding.UTF8.GetBytes("WELNETIX-BIOS-SELNOLIA-LICENSE-STATE-V3"));
 /// <summary>
 /// Files over 32768 bytes are rejected before decryption. The plaintext buffer is zeroed whether
 /// or not parsing succeeds.
 /// </summary>
 private static T Read<T>(string path,DataProtectionScope scope){if(new FileInfo(path).Length>32768)throw new InvalidDataException("Estado demasiado grande.");var buffer=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,scope);try{return JsonSerializer.Deserialize<T>(buffer)??throw new InvalidDataException("Estado invalido.");}finally{CryptographicOperations.ZeroMemory(buffer);}}
 /// <summary>
 /// Writes to a uniquely named temporary file with write-through, then moves it over the target, so
 /// an interrupted write leaves the old file intact.
 /// </summary>
 private static void Write<T>(string path,T value,DataProtectionScope scope){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);var clear=JsonSerializer.SerializeToUtf8Bytes(value);try{var encrypted=ProtectedData.Protect(clear,Entropy,scope);var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(encrypted);stream.Flush(true);}File.Move(temporary,path,overwrite:true);}finally{CryptographicOperations.ZeroMemory(clear);}}
 /// <summary>
 /// DiasRestantes rounds up from a fresh clock reading: 2.1 days left gives 3, and a negative span
 /// gives 0.
 /// </summary>
 private EstadoLicenciaModel Status(LicenseGrant grant,bool valid,bool clock,string message){var unixStart=DateTimeOffset.FromUnixTimeSeconds(grant.ValidFromUnix).UtcDateTime;var unixEnd=DateTimeOffset.FromUnixTimeSeconds(grant.ExpiresUnix).UtcDateTime;return new EstadoLicenciaModel{EsValida=valid,EsTrialAutomatico=false,RelojManipulado=clock,Tipo=SignedLicenseService.ToLicenseData(grant).LicenseType,FechaInicio=unixStart.ToLocalTime(),FechaExpiracion=unixEnd.ToLocalTime(),DiasRestantes=valid?Math.Max(0,(int)Math.Ceiling((unixEnd-_utcNow().ToUniversalTime()).TotalDays)):0,Mensaje=message};}
 /// <summary>
 /// Only the validity, type and message are set; the dates, days remaining and clock flag keep
 /// their defaults.
 /// </summary>
 private static EstadoLicenciaModel Inactive(string message){return new EstadoLicenciaModel{EsValida=false,Tipo="Pendiente de concesion firmada",Mensaje=message};}
}
