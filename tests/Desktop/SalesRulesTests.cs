/*
 * Pins down sales and returns rules. It covers how each payment method maps to a cash movement,
 * how a returned line's total splits into cent-exact shares, and which return selections pass. It
 * also covers what a company return policy needs, what smart-video recording settings require, and
 * how product and lot label codes are built and recognised. Each test calls static or freshly
 * constructed services directly, with no state shared between tests.
 */
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using Xunit;

namespace Selnolia.Tests.Desktop;

public class SalesRulesTests
{
    [Theory]
    [InlineData("Efectivo", "Entrada")]
    [InlineData(" Tarjeta ", "CobroNoEfectivo")]
    [InlineData("Transferencia", "CobroNoEfectivo")]
    [InlineData("Mixto", null)]
    public void Payment_method_decides_the_cash_movement_of_a_sale(string method, string? movement)
    {
        // A null expected movement marks a method the mapping refuses; the " Tarjeta " row shows
        // surrounding spaces are tolerated.
        if (movement is null) Assert.Throws<InvalidOperationException>(() => SalePaymentAccounting.CollectionMovement(method));
        else Assert.Equal(movement, SalePaymentAccounting.CollectionMovement(method));
    }

    [Fact]
    public void Partial_returns_split_the_line_total_without_losing_cents()
    {
        // Each call asks for one of three shares of 10: the expected 3.33, 3.34 and 3.33 add up to
        // exactly 10, with the leftover cent going to index 1.
        var parts = new[] { ReturnWorkflowService.Allocate(10m, 0, 1, 3), ReturnWorkflowService.Allocate(10m, 1, 1, 3), ReturnWorkflowService.Allocate(10m, 2, 1, 3) };
        Assert.Equal([3.33m, 3.34m, 3.33m], parts);
        // Changing the third argument from 1 to 2 while keeping index 2 of 3 must throw
        // ArgumentOutOfRangeException instead of returning a share.
        Assert.Throws<ArgumentOutOfRangeException>(() => ReturnWorkflowService.Allocate(10m, 2, 2, 3));
    }

    static readonly DateTime Today = new(2026, 6, 10);
    /// <summary>
    /// The line has 3 bought and 1 already returned, so 2 remain returnable; daysLeft moves the
    /// deadline relative to Today, and 0 puts the deadline on Today itself.
    /// </summary>
    static ReturnLineView Line(bool accepted = true, bool tracked = false, int daysLeft = 0) => new()
    {
        DetailId = 1, Product = "Arroz", Bought = 3, Returned = 1, Accepted = accepted, Tracked = tracked, Deadline = Today.AddDays(daysLeft)
    };

    [Fact]
    public void Return_selection_respects_policy_deadline_quantity_and_quarantine_for_lots()
    {
        // Returning exactly the 2 remaining units to Disponible on deadline day passes.
        ReturnWorkflowService.ValidateSelection(Line(), new ReturnSelection(1, 2, "Disponible"), Today);
        // Each following case breaks one rule: a deadline one day past, a line not accepted even
        // when sent to Cuarentena, 2.5 units against the remaining 2, and a tracked line sent to
        // Disponible. An unknown destination, Merma, fails with ArgumentException instead of
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ReturnWorkflowService.ValidateSelection(Line(daysLeft: -1), new ReturnSelection(1, 1, "Disponible"), Today));
        Assert.Throws<InvalidOperationException>(() => ReturnWorkflowService.ValidateSelection(Line(accepted: false), new ReturnSelection(1, 1, "Cuarentena"), Today));
        Assert.Throws<InvalidOperationException>(() => ReturnWorkflowService.ValidateSelection(Line(), new ReturnSelection(1, 2.5m, "Cuarentena"), Today));
        Assert.Throws<InvalidOperationException>(() => ReturnWorkflowService.ValidateSelection(Line(tracked: true), new ReturnSelection(1, 1, "Disponible"), Today));
        Assert.Throws<ArgumentException>(() => ReturnWorkflowService.ValidateSelection(Line(), new ReturnSelection(1, 1, "Merma"), Today));
    }

    [Theory]
    [InlineData(1, 15, "Cambios en 15 dias con factura.", true)]
    [InlineData(0, 15, "Cambios en 15 dias con factura.", false)]
    [InlineData(1, 3651, "Cambios con factura.", false)]
    [InlineData(1, 15, " ", false)]
    public void Company_return_policy_needs_company_period_and_receipt_text(int company, int days, string receipt, bool valid)
    {
        // Only the first row is valid: company 0, 3651 days and whitespace-only receipt text each
        // make Validate throw, and Record.Exception turns that throw into a non-null result.
        var policy = new CompanyReturnPolicy { CompanyId = company, Days = days, ReceiptText = receipt };
        Assert.Equal(valid, Record.Exception(policy.Validate) is null);
    }

    /// <summary>
    /// Builds settings with one enabled camera whose input is the first argument; the optional
    /// arguments let a case blank the ffmpeg path or change the camera Id.
    /// </summary>
    static SmartVideoSettingsModel Video(string input, string ffmpeg = "ffmpeg", string id = "caja1") => new()
    {
        StoragePath = Path.GetTempPath(), FfmpegPath = ffmpeg,
        Cameras = [new SmartVideoCameraModel { Id = id, Name = "Caja", RtspUrl = input, Enabled = true }]
    };

    [Fact]
    public void Smart_video_recording_needs_ffmpeg_and_an_rtsp_or_local_camera()
    {
        var service = new SmartVideoPosService();
        // With requireRecordingInputs, the input must be an rtsp URL or local: followed by a
        // non-blank device name, and the ffmpeg path must be set. An http URL, a blank local name
        // or an empty ffmpeg path each throw.
        service.ValidateSettings(Video("rtsp://127.0.0.1/caja"), requireRecordingInputs: true);
        service.ValidateSettings(Video("local:Integrated Camera"), requireRecordingInputs: true);
        // Without that flag an empty input and an empty ffmpeg path are accepted, but a camera Id
        // containing a space is still refused, as the last case shows.
        service.ValidateSettings(Video("", ""));
        Assert.Throws<ArgumentException>(() => service.ValidateSettings(Video("http://127.0.0.1/caja"), requireRecordingInputs: true));
        Assert.Throws<ArgumentException>(() => service.ValidateSettings(Video("local: "), requireRecordingInputs: true));
        Assert.Throws<ArgumentException>(() => service.ValidateSettings(Video("rtsp://127.0.0.1/caja", ""), requireRecordingInputs: true));
        Assert.Throws<ArgumentException>(() => service.ValidateSettings(Video("", id: "caja 1")));
    }

    [Fact]
    public void Label_codes_for_products_and_lots_are_recognised_as_selnolia_codes()
    {
        var barcodes = new BarcodeService();
        // Product barcodes are the TRI-PROD- prefix plus the id zero-padded to eight digits;
        // EsCodigoSelnolia accepts a lot barcode but rejects an internal product code.
        Assert.Equal("TRI-PROD-00000042", barcodes.GenerarCodigoBarraProducto(42));
        Assert.True(barcodes.EsCodigoSelnolia(barcodes.GenerarCodigoBarraLote(7)));
        Assert.False(barcodes.EsCodigoSelnolia(barcodes.GenerarCodigoInternoProducto(5)));
    }
}
