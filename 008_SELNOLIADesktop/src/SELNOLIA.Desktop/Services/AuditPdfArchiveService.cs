/*
 * Declares an immutable record for one archived audit event: its id, optional delivery and user
 * ids, text fields and timestamp.
 */
using System;
using Microsoft.Data.SqlClient;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using SELNOLIA.Desktop.Helpers;

namespace SELNOLIA.Desktop.Services;

internal sealed record ArchivedAuditEvent(
    long Id,
    Guid? DeliveryId,
    int? UserId,
    string User,
    string Module,
    string Action,
    string Description,
    string Table,
    string Record,
    string Machine,
    DateTime Date);
