/*
 * Declares the three outcomes an audit write reports: Delivered, Queued and Unavailable.
 */
using Microsoft.Data.SqlClient;
namespace SELNOLIA.Desktop.Services;
public enum AuditWriteStatus { Delivered, Queued, Unavailable }
