/*
 * Checks that the reader's licence handling refuses everything it cannot verify: no licence at
 * all, unsigned codes, codes signed by a freshly generated Ed25519 key, and codes whose payload
 * was changed after signing. Books are installed through PackageService.ImportBook. Codes are
 * built as base64url payload, a dot, and a base64url signature. Other tests show that server
 * restrictions and removed licences set the status reason, that a licence row whose code fails
 * verification never makes a book active, and that pruning drops licence rows for books that are
 * no longer installed. All assertions read status through PackageService.Status or
 * ActivationVerificationTargets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace FenroRen.Tests
{
    /// <summary>
    /// Refusals only: no code here is signed by the reader's licence key.
    /// </summary>
    public class LicenceTests
    {
        private readonly PackageService _packages = new PackageService(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// When entitlementId is empty the book has no entitlement, and its licence target is then
        /// the book id itself, as the other tests here use it.
        /// </summary>
        private string InstallBook(string entitlementId = "")
        {
            string id = PackageFiles.NewId("book");
            _packages.ImportBook(PackageFiles.MakeBook(PackageFiles.TempDir(), id, id, entitlementId, new Dictionary<string, string> { ["index.html"] = "<html></html>" }));
            return id;
        }

        private JsonElement Status(string bookId) { return PackageFiles.Json(_packages.Status(bookId)); }

        /// <summary>
        /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        /// dropped, so the bytes that encode to "ab+/cw==" give "ab-_cw".
        /// </summary>
        private static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        private static byte[] Payload(string targetId)
        {
            // The payload binds the code to this machine's device id and to one target, and sets
            // its expiry one year ahead in round-trip "o" format.
            return JsonSerializer.SerializeToUtf8Bytes(new { deviceId = AppPaths.DeviceId(), targetId, expiresAt = DateTimeOffset.UtcNow.AddYears(1).ToString("o") });
        }

        /// <summary>A well-formed code for this device and target, signed by a key made here, not the reader's.</summary>
        private static string SignedByAnotherKey(byte[] payload)
        {
            // A new key pair is generated on every call, so the signature is valid Ed25519 but can
            // never verify against the reader's key.
            var gen = new Ed25519KeyPairGenerator();
            gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var signer = new Ed25519Signer();
            signer.Init(true, gen.GenerateKeyPair().Private);
            signer.BlockUpdate(payload, 0, payload.Length);
            return B64(payload) + "." + B64(signer.GenerateSignature());
        }

        private static string Code(string kind, string targetId)
        {
            byte[] payload = Payload(targetId);
            switch (kind)
            {
                case "unsigned": return B64(payload);
                case "forged": return SignedByAnotherKey(payload);
                case "tampered":
                    string[] parts = SignedByAnotherKey(payload).Split('.');
                    // Re-encodes the payload with a "2" inserted right after the opening quote of
                    // the expiresAt value, so the timestamp gains a leading digit. The original
                    // signature is kept, so it no longer covers the bytes being sent.
                    return B64(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("\"expiresAt\":\"", "\"expiresAt\":\"2"))) + "." + parts[1];
                default: throw new ArgumentException(kind);
            }
        }

        [Fact]
        public void BookWithoutLicenceIsNotActivatedAndOpenIsRefused()
        {
            string id = InstallBook();
            JsonElement status = Status(id);
            Assert.False(status.GetProperty("active").GetBoolean());
            Assert.Equal("notActivated", status.GetProperty("reason").GetString());

            // Opening through the bridge must report the same notActivated reason, nested under
            // error in the result.
            JsonElement open = ReaderHost.Call("open", id).GetProperty("result");
            Assert.False(open.GetProperty("ok").GetBoolean());
            Assert.Equal("notActivated", open.GetProperty("error").GetProperty("reason").GetString());
        }

        [Theory]
        [InlineData("unsigned")]
        [InlineData("forged")]
        [InlineData("tampered")]
        public void ForgedUnsignedOrTamperedCodeIsRefusedAndSavesNothing(string kind)
        {
            string entitlement = PackageFiles.NewId("subject");
            string id = InstallBook(entitlement);
            string code = Code(kind, entitlement);
            // Both save paths are tried with the same bad code: the per-book online licence and
            // the entitlement-wide school code.
            foreach (object save in new[] { _packages.SaveOnlineLicenceForBook(id, code, null), _packages.SaveSchoolCodeLicenceForEntitlement(entitlement, "t", code, null, "SCHOOL") })
            {
                // Serializing the raw result catches an active flag anywhere in the object, not
                // just at top level, whatever its casing.
                Assert.DoesNotContain("\"active\":true", JsonSerializer.Serialize(save), StringComparison.OrdinalIgnoreCase);
                Assert.False(PackageFiles.Json(save).GetProperty("ok").GetBoolean());
            }
            // Nothing may be written to the entitlement's licence file.
            Assert.False(File.Exists(Path.Combine(AppPaths.Licences, entitlement + ".json")));
            Assert.Equal("notActivated", Status(id).GetProperty("reason").GetString());
        }

        [Fact]
        public void ServerRestrictionChangesStatusToItsReason()
        {
            string id = InstallBook();
            // A restriction for the book's own target is expected to be applied (true), and Status
            // then reports the given reason.
            Assert.True(_packages.ApplyServerRestrictionForTarget(id, id, "expired"));
            JsonElement status = Status(id);
            Assert.False(status.GetProperty("active").GetBoolean());
            Assert.Equal("expired", status.GetProperty("reason").GetString());
        }

        [Fact]
        public void RemovedLicenceKeepsReportingItsReason()
        {
            string entitlement = PackageFiles.NewId("subject");
            string id = InstallBook(entitlement);
            ActivationVerificationTarget target = _packages.ActivationVerificationTargets().Single(t => t.TargetId == entitlement);
            // With no licence file for the entitlement, removal is expected to report false and to
            // leave the reason at notActivated.
            Assert.False(_packages.RemoveLicenceForTarget(target, "serverMissing"));
            Assert.Equal("notActivated", Status(id).GetProperty("reason").GetString());
            // Writing an empty JSON row gives the removal something to drop; it then returns true,
            // and the given reason is kept for both Status and the verification target.
            File.WriteAllText(Path.Combine(AppPaths.Licences, entitlement + ".json"), "{}");
            Assert.True(_packages.RemoveLicenceForTarget(target, "serverMissing"));
            Assert.Equal("serverMissing", Status(id).GetProperty("reason").GetString());
            Assert.Equal("serverMissing", _packages.ActivationVerificationTargets().Single(t => t.TargetId == entitlement).Reason);
        }

        [Fact]
        public void LicenceRowWhoseCodeDoesNotVerifyNeverMakesBookActive()
        {
            string id = InstallBook();
            string row = JsonSerializer.Serialize(new { targetId = id, bookId = id, licenceCode = Code("forged", id), expiresAt = DateTimeOffset.UtcNow.AddYears(1).ToString("o") });
            // The row is written through the reader's own DeviceSecurity writer, so its form is
            // the one Status reads. Activation must still depend on verifying licenceCode, which
            // here is signed by a foreign key.
            DeviceSecurity.WriteLicenceJson(Path.Combine(AppPaths.Licences, id + ".json"), row);

            JsonElement status = Status(id);
            Assert.False(status.GetProperty("active").GetBoolean());
            Assert.DoesNotContain("\"active\":true", JsonSerializer.Serialize(_packages.Status(id)), StringComparison.OrdinalIgnoreCase);
            Assert.False(_packages.ActivationVerificationTargets().Single(t => t.TargetId == id).Active);
        }

        [Fact]
        public void PruningDropsTheLicenceRowOfARemovedBook()
        {
            string id = InstallBook();
            string row = Path.Combine(AppPaths.Licences, id + ".json");
            File.WriteAllText(row, "{}");
            _packages.RemoveBook(id, false);
            // Removing the book alone leaves its licence row on disk; only the explicit prune call
            // drops it. The count is at least one because other tests may leave rows too.
            Assert.True(File.Exists(row));
            Assert.True(_packages.PruneLicenceCacheForUninstalledTargets() >= 1);
            Assert.False(File.Exists(row));
        }
    }
}
