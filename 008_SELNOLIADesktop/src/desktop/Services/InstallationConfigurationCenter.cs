/*
 * Declares the three installation modes: Standard, Server and Client.
 */
namespace SELNOLIA.Desktop.Services;
public enum InstallationMode{Standard,Server,Client}
