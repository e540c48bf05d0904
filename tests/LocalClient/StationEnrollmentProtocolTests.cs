/*
 * Tests StationEnrollmentProtocol, which checks a station's enrollment request and the server's
 * reply. Validate returns the decoded signing request bytes, and ValidateMetadata checks the
 * operation and the password. ValidateReply requires the code to fit the operation and the server
 * and station ids to match the request.
 */
using System.Security.Cryptography;
using SELNOLIA.LocalClient;
using Xunit;

namespace Selnolia.Tests.LocalClient;

public class StationEnrollmentProtocolTests
{
    /// <summary>
    /// The signing request is 300 random bytes; the well-formed test expects Validate to hand back
    /// exactly these bytes.
    /// </summary>
    static readonly byte[] Csr = RandomNumberGenerator.GetBytes(300);
    /// <summary>
    /// The defaults give a valid Submit request; each parameter lets one test change a single
    /// field.
    /// </summary>
    static StationEnrollmentRequest Request(string operation = "Submit", string name = "Caja 2", string password = "clave-de-vinculacion-01", string? csr = null) =>
        new(1, operation, Guid.Parse("6f1c1bbd-5d1e-4ac1-9d0c-1e0d9c1f0a01"), Guid.Parse("0b8e2a4f-3a53-4f73-8b0e-51d3a3c6d702"), name, csr ?? Convert.ToBase64String(Csr), password);

    [Fact]
    public void A_well_formed_request_yields_its_signing_request() => Assert.Equal(Csr, StationEnrollmentProtocol.Validate(Request()));

    /// <summary>
    /// The unknown operation Delete and the short password corta are each refused.
    /// </summary>
    [Theory]
    [InlineData("Delete", "Caja 2", "clave-de-vinculacion-01")]
    [InlineData("Submit", "Caja 2", "corta")]
    public void Bad_metadata_is_refused(string operation, string name, string password) =>
        Assert.Throws<InvalidDataException>(() => StationEnrollmentProtocol.ValidateMetadata(Request(operation, name, password)));

    /// <summary>
    /// Convert.FromBase64String would skip the trailing newline, but the protocol refuses it as
    /// non-canonical.
    /// </summary>
    [Fact]
    public void A_signing_request_must_be_canonical_base64() =>
        Assert.Throws<InvalidDataException>(() => StationEnrollmentProtocol.Validate(Request(csr: Convert.ToBase64String(Csr) + "\n")));

    [Fact]
    public void Pending_reply_must_echo_the_hash_of_the_submitted_request()
    {
        var request = Request();
        // A PENDING reply must echo the uppercase hex SHA-256 of the decoded request; any other
        // hash is refused.
        var hash = Convert.ToHexString(SHA256.HashData(Csr));
        StationEnrollmentProtocol.ValidateReply(new(1, "PENDING", request.ServerId, request.StationId, Guid.NewGuid(), hash), request);
        Assert.Throws<InvalidDataException>(() => StationEnrollmentProtocol.ValidateReply(new(1, "PENDING", request.ServerId, request.StationId, Guid.NewGuid(), new string('0', 64)), request));
    }

    /// <summary>
    /// Recover is answered APPROVED with a certificate.
    /// </summary>
    [Fact]
    public void A_recovery_is_answered_with_the_certificate() =>
        StationEnrollmentProtocol.ValidateReply(new(1, "APPROVED", Request().ServerId, Request().StationId, Certificate: "AAAA"), Request("Recover"));

    /// <summary>
    /// Submit cannot be answered APPROVED, and Recover cannot be answered PENDING, DENIED with a
    /// certificate, or OK.
    /// </summary>
    [Theory]
    [InlineData("Submit", "APPROVED", "AAAA")]
    [InlineData("Recover", "PENDING", null)]
    [InlineData("Recover", "DENIED", "AAAA")]
    [InlineData("Recover", "OK", null)]
    public void Replies_outside_the_operation_are_refused(string operation, string code, string? certificate)
    {
        var request = Request(operation);
        Assert.Throws<InvalidDataException>(() => StationEnrollmentProtocol.ValidateReply(new(1, code, request.ServerId, request.StationId, Certificate: certificate), request));
    }

    [Fact]
    public void A_reply_for_another_station_is_refused() =>
        Assert.Throws<InvalidDataException>(() => StationEnrollmentProtocol.ValidateReply(new(1, "DENIED", Request().ServerId, Guid.NewGuid()), Request()));
}
