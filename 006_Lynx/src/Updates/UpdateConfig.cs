/*
 * Declares data-contract types for update settings, a payload paired with its signature, release
 * details and local install state. Apart from one derived directory name, they carry no logic of
 * their own.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Lynx.Updates
{
    [DataContract]
    public sealed class UpdateConfig
    {
        [DataMember]
        public string ManifestUrl;

        [DataMember]
        public string Modulus;

        [DataMember]
        public string Exponent;

        [DataMember]
        public long InitialSequence;

        /// <summary>
        /// The default only applies to objects built in code, because data-contract deserialization
        /// skips field initializers, so a document without Channel yields null.
        /// </summary>
        [DataMember]
        public string Channel = "stable";
    }

    [DataContract]
    public sealed class SignedRelease
    {
        [DataMember]
        public string Payload;

        [DataMember]
        public string Signature;
    }

    [DataContract]
    public sealed class Release
    {
        [DataMember]
        public string Version;

        [DataMember]
        public long Sequence;

        [DataMember]
        public string Channel;

        [DataMember]
        public string Url;

        [DataMember]
        public string Sha256;

        [DataMember]
        public long Size;

        [DataMember]
        public long UnpackedSize;

        [DataMember]
        public string ExpiresUtc;

        [DataMember]
        public string Notes;

        [DataMember]
        public int Protocol;

        [DataMember]
        public int DataSchema;

        /// <summary>
        /// Joins the sequence and version with a hyphen, formatting the number with the invariant
        /// culture so machine settings cannot change it. Sequence 42 and Version "1.3.0" give
        /// "42-1.3.0", and a null Version gives "42-".
        /// </summary>
        public string DirectoryName
        {
            get { return Sequence.ToString(CultureInfo.InvariantCulture) + "-" + Version; }
        }
    }

    [DataContract]
    public sealed class InstallState
    {
        [DataMember]
        public string Current;

        [DataMember]
        public string Previous;

        [DataMember]
        public long HighestSequence;

        [DataMember]
        public bool PendingHealth;

        [DataMember]
        public int LaunchAttempts;

        [DataMember]
        public string LastError;
    }
}
