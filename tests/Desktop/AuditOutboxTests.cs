using System.Security.Cryptography;
using SELNOLIA.Desktop.Services;
using Xunit;

namespace Selnolia.Tests.Desktop;

public sealed class AuditOutboxTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "selnolia-outbox-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    private static PendingAuditEvent Event(string accion, int minute) => new(Guid.NewGuid(), 7, "Caja", accion, "detalle", "1",
        "EQUIPO", new DateTime(2026, 1, 1, 10, minute, 0, DateTimeKind.Utc));

    [Fact]
    public void Deliver_SendsQueuedEventsOldestFirst_AndEmptiesTheQueue()
    {
        var outbox = new AuditOutbox(_directory);
        outbox.Enqueue(Event("C", 3));
        outbox.Enqueue(Event("A", 1));
        outbox.Enqueue(Event("B", 2));
        var delivered = new List<string>();

        Assert.Equal(3, outbox.Deliver(e => delivered.Add(e.Accion)));

        Assert.Equal(["A", "B", "C"], delivered);
        Assert.Equal(0, outbox.PendingCount);
    }

    [Fact]
    public void Deliver_StopsAtAFailure_AndRetriesTheRestInOrderLater()
    {
        var outbox = new AuditOutbox(_directory);
        outbox.Enqueue(Event("A", 1));
        outbox.Enqueue(Event("B", 2));
        outbox.Enqueue(Event("C", 3));
        var delivered = new List<string>();

        Assert.Throws<InvalidOperationException>(() => outbox.Deliver(e =>
        {
            if (e.Accion == "B") throw new InvalidOperationException("SQL no disponible");
            delivered.Add(e.Accion);
        }));
        Assert.Equal(["A"], delivered);
        Assert.Equal(2, outbox.PendingCount);

        outbox.Deliver(e => delivered.Add(e.Accion));
        Assert.Equal(["A", "B", "C"], delivered);
        Assert.Equal(0, outbox.PendingCount);
    }

    [Fact]
    public void Deliver_KeepsAnUnreadableFileAsideForReview_AndGoesOn()
    {
        var outbox = new AuditOutbox(_directory);
        outbox.Enqueue(Event("A", 1));
        File.WriteAllText(Path.Combine(_directory, "0000000000000000000-roto.audit"), "{ no es json");
        var delivered = new List<string>();

        outbox.Deliver(e => delivered.Add(e.Accion));

        Assert.Equal(["A"], delivered);
        Assert.Equal(0, outbox.PendingCount);
        Assert.Equal(1, outbox.InvalidCount);
    }
}

public sealed class AuditArchiveCipherTests
{
    private const string Frase = "frase de la copia externa 2026";

    [Fact]
    public void EncryptThenDecrypt_ReturnsThePlainCopy()
    {
        byte[] plain = "{\"Schema\":1}"u8.ToArray();
        Assert.Equal(plain, AuditArchiveCipher.Decrypt(AuditArchiveCipher.Encrypt(plain, Frase), Frase));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Decrypt_RefusesAWrongPhraseOrAnAlteredFile(bool alterFile)
    {
        byte[] encrypted = AuditArchiveCipher.Encrypt("{\"Schema\":1}"u8.ToArray(), Frase);
        if (alterFile) encrypted[^1] ^= 1;
        string phrase = alterFile ? Frase : Frase + "!";

        Assert.ThrowsAny<CryptographicException>(() => AuditArchiveCipher.Decrypt(encrypted, phrase));
    }

    [Fact]
    public void ValidatePassphrase_RefusesAShortPhrase()
    {
        Assert.Throws<ArgumentException>(() => AuditArchiveCipher.ValidatePassphrase("corta"));
    }
}

public sealed class SessionServiceTests
{
    [Fact]
    public void IsCurrent_HoldsOnlyForTheGenerationOfTheOpenSession()
    {
        SessionService.IniciarSesion(5, "Ana Perez", "ana", "Empresa", 1);
        long first = SessionService.Generation;
        Assert.True(SessionService.IsCurrent(first));

        SessionService.Limpiar();
        Assert.False(SessionService.IsCurrent(first));
        Assert.False(SessionService.IsCurrent(SessionService.Generation));

        SessionService.IniciarSesion(5, "Ana Perez", "ana", "Empresa", 1);
        Assert.False(SessionService.IsCurrent(first));
        SessionService.Limpiar();
    }
}
