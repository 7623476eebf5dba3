/*
 * Tests helpers that sit under the crypto classes. CertificateUtil reads fields from subject and
 * issuer strings as .NET prints them. SignCheckResult folds per-signer results into overall flags
 * and a read-only list. CryptoSignCertificate equality tolerates a small shift in validity times.
 * Utils.TryParse reads day-first dates.
 */
using System;
using System.Collections.Generic;
using Jalmevo.Common.Utils;
using Xunit;

namespace Jalmevo.WELTERIX.Reglament.Crypto.Tests
{
    [Collection("certs")]
    public class RuleTests
    {
        private readonly Certs _certs;

        public RuleTests(Certs certs)
        {
            _certs = certs;
        }

        [Fact]
        public void CertificateUtil_ReadsTheSubjectAsPrinted()
        {
            // .NET prints values containing quotes or commas in quotes, with inner quotes doubled;
            // the extractors work on that text.
            var subject = _certs.Signer.Subject;
            Assert.Equal("Test Signer", CertificateUtil.ExtractCommonNameFromSubject(subject));
            Assert.Equal("ООО \"\"Ромашка\"\", филиал", CertificateUtil.ExtractOrganizatonNameFromSubject(subject));
            Assert.Equal("Директор \"\"Ромашки\"\"", CertificateUtil.ExtractPositionFromSubject(subject, false));
            // With true, doubled quotes are collapsed; with false, they stay as printed.
            Assert.Equal("Директор \"Ромашки\"", CertificateUtil.ExtractPositionFromSubject(subject, true));
            Assert.Equal("007700000000", CertificateUtil.ExtractInnFromSubject(subject));
            // The INN is found under a textual ИНН label, or under the OID form after a "+"
            // multi-value separator.
            Assert.Equal("7701", CertificateUtil.ExtractInnFromSubject("CN=x, ИНН=7701"));
            Assert.Equal("7702", CertificateUtil.ExtractInnFromSubject("CN=x + OID.1.2.643.3.131.1.1=7702"));
            Assert.Equal("55", CertificateUtil.ExtractRnsFssFromSubject("РНС ФСС=55, CN=x"));
            // A missing attribute gives an empty string, not null.
            Assert.Equal(String.Empty, CertificateUtil.ExtractStreetFromSubject(subject));
            Assert.True(CertificateUtil.IsFl63(subject));
            Assert.False(CertificateUtil.IsFl63(_certs.Recipient.Subject));
            // Reads the CN of the issuing CA from the issuer string.
            Assert.Equal("Welterix Test Root", CertificateUtil.ExtractCAFromIssuer(_certs.Signer.Issuer));
        }

        [Fact]
        public void SignCheckResult_IsOkOnlyWhenEveryEntryIs()
        {
            var ok = new SignInfo { IsSignValid = true, IsCertificateValid = true };
            var badSign = new SignInfo { IsSignValid = false, IsCertificateValid = true };
            var badCertificate = new SignInfo { IsSignValid = true, IsCertificateValid = false };

            // SignCheckResult converts to bool, and is true only when every entry has both flags
            // set.
            Assert.True(new SignCheckResult(new[] { ok, ok }));
            var unsigned = new SignCheckResult(new ISignInfo[0]);
            Assert.False(unsigned);
            // With no entries, both flags are false, so an unsigned document never counts as
            // valid.
            Assert.False(unsigned.IsSignValid || unsigned.IsCertificateValid);
            var withBadSign = new SignCheckResult(new[] { ok, badSign });
            Assert.False(withBadSign);
            Assert.False(withBadSign.IsSignValid);
            // Each flag folds over the entries independently: one bad signature clears IsSignValid
            // but leaves IsCertificateValid.
            Assert.True(withBadSign.IsCertificateValid);
            var withBadCertificate = new SignCheckResult(new[] { badCertificate, ok });
            Assert.False(withBadCertificate.IsSignOk);
            Assert.True(withBadCertificate.IsSignValid);
            Assert.False(withBadCertificate.IsCertificateValid);

            IList<ISignInfo> list = withBadSign;
            // As an IList the result is read-only: adding, setting or removing throws.
            Assert.Throws<NotSupportedException>(() => list.Add(ok));
            Assert.Throws<NotSupportedException>(() => list[0] = ok);
            Assert.Throws<NotSupportedException>(() => list.RemoveAt(0));
        }

        [Fact]
        public void CryptoSignCertificate_EqualsWithinTwoHoursOfTheSameCertificate()
        {
            Func<double, string, CryptoSignCertificate> make = (hours, thumb) => new CryptoSignCertificate
            {
                Cn = "Test", SerialNumber = "01", Issuer = "Root", RootCn = "Root", Thumb = thumb,
                NotBefore = new DateTime(2026, 1, 1).AddHours(hours), NotAfter = new DateTime(2027, 1, 1).AddHours(hours)
            };
            // Same thumbprint with times shifted by 1.5 hours compares equal through ==.
            Assert.True(make(0, "AA") == make(1.5, "AA"));
            // A 3-hour shift is beyond the tolerance the test name gives as two hours.
            Assert.False(make(0, "AA").Equals(make(3, "AA")));
            // A different thumbprint makes them unequal even with identical times.
            Assert.NotEqual(make(0, "AA"), make(0, "BB"));
        }

        [Fact]
        public void Utils_TryParse_ReadsRussianDayFirstDates()
        {
            DateTime? date;
            // The date is read day first: 13 cannot be a month.
            Assert.True(Utils.TryParse("13.01.2026 10:20:30", out date));
            Assert.Equal(new DateTime(2026, 1, 13, 10, 20, 30), date);
            // The parsed value is marked Local, not Unspecified.
            Assert.Equal(DateTimeKind.Local, date.Value.Kind);
            Assert.False(Utils.TryParse("", out date));
            // A failed parse sets the out value to null.
            Assert.Null(date);
        }
    }
}
