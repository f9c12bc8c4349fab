/*
 * Data-contract records for an update plan. DeltaUpdatePlanRecord describes the target build,
 * where to download its manifest, and its signature. It also holds two component lists, the signed
 * manifest's components and the delta components, each with a name, a SHA-256 and a byte size. The
 * snake_case DataMember names set the serialized field names, so renaming a property does not
 * change the data format.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace EVTAREL.Scheduler.Setup
{
    /// <summary>
    /// Data contracts for a signed update manifest and its delta plan: per-component archive path,
    /// SHA-256, size and download URL.
    /// </summary>
    [DataContract]
    public sealed class DeltaComponentPlanItem
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "zip_path")] public string ZipPath { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "size_bytes")] public long SizeBytes { get; set; }

        /// <summary>
        /// Public parameterless constructors keep the records simple to create in code as well as
        /// by a serializer.
        /// </summary>
        public DeltaComponentPlanItem() { }
    }

    [DataContract]
    public sealed class SignedManifestComponentItem
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "size_bytes")] public long SizeBytes { get; set; }
        [DataMember(Name = "download_url")] public string DownloadUrl { get; set; }

        public SignedManifestComponentItem() { }
    }

    [DataContract]
    public sealed class DeltaUpdatePlanRecord
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "build_id")] public string BuildId { get; set; }
        [DataMember(Name = "target_setup_sha256")] public string TargetSetupSha256 { get; set; }
        [DataMember(Name = "manifest_size_bytes")] public long ManifestSizeBytes { get; set; }
        [DataMember(Name = "manifest_download_url")] public string ManifestDownloadUrl { get; set; }
        [DataMember(Name = "manifest_channel")] public string ManifestChannel { get; set; }
        [DataMember(Name = "signature_v3")] public string SignatureV3 { get; set; }
        [DataMember(Name = "signed_components")] public List<SignedManifestComponentItem> SignedComponents { get; set; }
        /// <summary>
        /// Neither list is initialised here, so a record created without it, or read from a
        /// document that lacks signed_components or components, has a null list that callers must
        /// check.
        /// </summary>
        [DataMember(Name = "components")] public List<DeltaComponentPlanItem> Components { get; set; }

        public DeltaUpdatePlanRecord() { }
    }
}
