/*
 * Records restore events as separate encrypted files. Each Append call serializes one JSON record,
 * encrypts it with DPAPI for the current Windows user, and writes it to a new file in the journal
 * directory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace SELNOLIA.Desktop.Services;
public sealed class RestoreJournal
{
 /// <summary>
 /// This fixed secondary entropy is fed to DPAPI. Reading an entry back needs this same value and
 /// the same Windows user.
 /// </summary>
 static readonly byte[] Entropy=SHA256.HashData(Encoding.UTF8.GetBytes("SELNOLIA-RESTORE-JOURNAL-V1"));
 readonly string _directory;
 public RestoreJournal(string? directory=null)=>_directory=directory??Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"RENTATRO","SELNOLIA Enterprise","RestoreJournal");
 public void Append(System.Guid operation,int actor,string database,string stage,string detail,string actorLogin="")
 {
  Directory.CreateDirectory(_directory);
  byte[] plain=JsonSerializer.SerializeToUtf8Bytes(new{Operation=operation,ActorId=actor,ActorLogin=actorLogin,Database=database,Stage=stage,Detail=detail,Machine=Environment.MachineName,At=System.DateTime.UtcNow});
  // CreateNew plus a random GUID in the file name means an existing entry is never overwritten.
  // Flush(true) forces the bytes to disk before returning.
  try{byte[] payload=ProtectedData.Protect(plain,Entropy,DataProtectionScope.CurrentUser);using var file=new FileStream(Path.Combine(_directory,$"{operation:N}-{System.DateTime.UtcNow.Ticks}-{Guid.NewGuid():N}.restore"),FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough);file.Write(payload);file.Flush(true);}
  finally{CryptographicOperations.ZeroMemory(plain);}
 }
}
