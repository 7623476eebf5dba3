/*
 * Holds fields read from one signing certificate's subject, issuer and validity, plus the
 * certificate body and signing time, and defines equality over a subset of them. Two records are
 * equal when common name, serial number, issuer, thumbprint and root name match exactly and both
 * validity bounds lie within two hours of each other. The hash code and the == and != operators
 * follow the same rule.
 */
using System;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    public class CryptoSignCertificate : ICryptoSignCertificate, IEquatable<CryptoSignCertificate>
    {
        public string Cn { get; set; }
        public string SerialNumber { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string Issuer { get; set; }
        public string Thumb { get; set; }
        public string RootCn { get; set; }

        public string O { get; set; }
        public string Inn { get; set; }
        public string RnsFss { get; set; }
        public string Eku { get; set; }
        public string SurName { get; set; }
        public string GivenName { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string Locality { get; set; }
        public string Street { get; set; }
        public string Ou { get; set; }
        public string Title { get; set; }
        public string Ogrn { get; set; }
        public string Snils { get; set; }
        public bool IsFl63Cert { get; set; }
        public string PublicKeyBodyInBase64 { get; set; }
        public DateTime? SignDate { get; set; }

        /// <summary>
        /// Dates compare with a tolerance: a NotBefore of 10:00 against 11:30 differs by 1.5 hours
        /// and still matches, while 10:00 against 12:01 does not. Fields such as Inn, Snils, Eku
        /// and SignDate play no part.
        /// </summary>
        public bool Equals(CryptoSignCertificate other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return
                String.Equals(Cn, other.Cn) &&
                String.Equals(SerialNumber, other.SerialNumber) &&
                Math.Abs((NotBefore - other.NotBefore).TotalHours) <= 2 &&
                Math.Abs((NotAfter - other.NotAfter).TotalHours) <= 2 &&
                String.Equals(Issuer, other.Issuer) &&
                String.Equals(Thumb, other.Thumb) &&
                String.Equals(RootCn, other.RootCn);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means an instance of a derived type never equals a base
            // instance, even when every field matches.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((CryptoSignCertificate) obj);
        }

        /// <summary>
        /// Only the exact-match strings feed the hash, so records that are equal within the
        /// two-hour date window still get the same hash code.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (Cn != null ? Cn.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (SerialNumber != null ? SerialNumber.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Issuer != null ? Issuer.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Thumb != null ? Thumb.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (RootCn != null ? RootCn.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Goes through the static object.Equals, so two nulls are equal, a single null is unequal,
        /// and otherwise the virtual Equals(object) decides.
        /// </summary>
        public static bool operator ==(CryptoSignCertificate left, CryptoSignCertificate right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(CryptoSignCertificate left, CryptoSignCertificate right)
        {
            return !Equals(left, right);
        }
    }
}
