/*
 * Tests ServerPreparationProtocol, which validates preparation requests, decodes them from JSON,
 * and checks replies against the request that was sent. A request holds a schema, an operation, a
 * server id, a display name, an optional pairing password and an optional station entry. Which
 * optional parts must be present depends on the operation. A reply must carry a code allowed for
 * that operation and the same server id, and any inspected status or exported trust must agree
 * with that server.
 */
using System.Text.Json;
using SELNOLIA.LocalClient;
using Xunit;

namespace Selnolia.Tests.LocalClient;

public class ServerPreparationProtocolTests
{
    /// <summary>
    /// A fixed server id lets the JSON rows below spell it out literally.
    /// </summary>
    static readonly Guid Server = Guid.Parse("6f1c1bbd-5d1e-4ac1-9d0c-1e0d9c1f0a01");
    /// <summary>
    /// Sixty-four uppercase hex characters, the length of a SHA-256 hex digest.
    /// </summary>
    static readonly string Sha = new('A', 64);
    const string Password = "clave-de-vinculacion-01";

    /// <summary>
    /// Each row pairs a request with its expected validity. PreparePairing needs a password and
    /// PrepareServer must not carry one. ApproveStation needs a station with an uppercase hash,
    /// while RevokeStation needs one without a hash. A display name with a trailing space is
    /// refused.
    /// </summary>
    public static TheoryData<ServerPreparationRequest, bool> Requests => new()
    {
        { new(1, "PrepareServer", Server, "Colmado Ana", null, null), true },
        { new(1, "PreparePairing", Server, "Colmado Ana", Password, null), true },
        { new(1, "ApproveStation", Server, "Colmado Ana", null, new(Guid.NewGuid(), Sha)), true },
        { new(1, "RevokeStation", Server, "Colmado Ana", null, new(Guid.NewGuid(), null)), true },
        { new(1, "PreparePairing", Server, "Colmado Ana", null, null), false },
        { new(1, "PrepareServer", Server, "Colmado Ana", Password, null), false },
        { new(1, "ApproveStation", Server, "Colmado Ana", null, new(Guid.NewGuid(), Sha.ToLowerInvariant())), false },
        { new(1, "ApproveStation", Server, "Colmado Ana", null, null), false },
        { new(1, "RevokeStation", Server, "Colmado Ana", null, new(Guid.NewGuid(), Sha)), false },
        { new(1, "PrepareServer", Server, "Colmado Ana ", null, null), false },
    };

    [Theory, MemberData(nameof(Requests))]
    public void Request_validation(ServerPreparationRequest request, bool valid) =>
        Assert.Equal(valid, Record.Exception(() => ServerPreparationProtocol.Validate(request)) is null);

    /// <summary>
    /// DecodeRequest accepts the four fields alone but refuses an explicit null Station and an
    /// unknown Debug field, so an absent field and a null field are not the same.
    /// </summary>
    [Theory]
    [InlineData("""{"Schema":1,"Operation":"PrepareServer","ServerId":"6f1c1bbd-5d1e-4ac1-9d0c-1e0d9c1f0a01","DisplayName":"Colmado Ana"}""", true)]
    [InlineData("""{"Schema":1,"Operation":"PrepareServer","ServerId":"6f1c1bbd-5d1e-4ac1-9d0c-1e0d9c1f0a01","DisplayName":"Colmado Ana","Station":null}""", false)]
    [InlineData("""{"Schema":1,"Operation":"PrepareServer","ServerId":"6f1c1bbd-5d1e-4ac1-9d0c-1e0d9c1f0a01","DisplayName":"Colmado Ana","Debug":true}""", false)]
    public void Decoded_requests_carry_exactly_their_fields(string json, bool valid) =>
        Assert.Equal(valid, Record.Exception(() => ServerPreparationProtocol.DecodeRequest(JsonDocument.Parse(json).RootElement)) is null);

    /// <summary>
    /// Decodes a reply against a request for the given operation that has no password and no
    /// station.
    /// </summary>
    static ServerPreparationReply Decode(string operation, string reply) =>
        ServerPreparationProtocol.DecodeReply(JsonDocument.Parse(reply).RootElement, new(1, operation, Server, "Colmado Ana", null, null));

    [Fact]
    public void Replies_must_answer_the_operation_asked()
    {
        // AVAILABLE answers CheckPreparation and DENIED answers StartEnrollment.
        // ENROLLMENT_STOPPED is refused for StartEnrollment, and a different ServerId is refused
        // even with an allowed code.
        Assert.Equal("AVAILABLE", Decode("CheckPreparation", $$"""{"Schema":1,"Code":"AVAILABLE","ServerId":"{{Server}}","PublicKeySha256":null}""").Code);
        Assert.Equal("DENIED", Decode("StartEnrollment", $$"""{"Schema":1,"Code":"DENIED","ServerId":"{{Server}}","PublicKeySha256":null,"Status":null}""").Code);
        Assert.Throws<InvalidDataException>(() => Decode("StartEnrollment", $$"""{"Schema":1,"Code":"ENROLLMENT_STOPPED","ServerId":"{{Server}}","PublicKeySha256":null,"Status":null}"""));
        Assert.Throws<InvalidDataException>(() => Decode("CheckPreparation", $$"""{"Schema":1,"Code":"AVAILABLE","ServerId":"{{Guid.NewGuid()}}","PublicKeySha256":null}"""));
    }

    [Fact]
    public void Inspected_status_must_be_consistent()
    {
        // A Prepared status needs a public key hash, and an Empty status must have no server id;
        // breaking either rule throws.
        var prepared = new ServerPreparationStatus("Prepared", Server, "Colmado Ana", Sha);
        ServerPreparationProtocol.ValidateReply(new(1, "INSPECTED", Server, Status: prepared), Server);
        ServerPreparationProtocol.ValidateReply(new(1, "INSPECTED", Server, Status: new("Empty", null, null, null)), Server);
        Assert.Throws<InvalidDataException>(() => ServerPreparationProtocol.ValidateReply(new(1, "INSPECTED", Server, Status: prepared with { PublicKeySha256 = null }), Server));
        Assert.Throws<InvalidDataException>(() => ServerPreparationProtocol.ValidateReply(new(1, "INSPECTED", Server, Status: new("Empty", Server, null, null)), Server));
    }

    [Fact]
    public void Exported_trust_must_belong_to_the_requested_server()
    {
        // The bundle is built for a fresh server id, so a TRUST_EXPORTED reply carrying it is
        // refused when checked against Server.
        using var authority = ServerTrustBundleTests.PublicAuthority();
        var trust = Convert.ToBase64String(ServerTrustBundle.Create(Guid.NewGuid(), "Colmado Ana", authority).Encode());
        Assert.Throws<InvalidDataException>(() => ServerPreparationProtocol.ValidateReply(new(1, "TRUST_EXPORTED", Server, TrustBundle: trust), Server));
    }
}
