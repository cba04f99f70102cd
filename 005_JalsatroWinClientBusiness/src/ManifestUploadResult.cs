/*
 * Carries a manifest upload's response: the list of supporting files that still have to be sent,
 * plus the optional HTTP status code.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Jalsatro.Commands;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Shared by sample and Amxd manifests; T limits the list to SupportingDataFile types.
    /// </summary>
    public abstract class ManifestUploadResultBase<T> : NetworkOperationResult where T : SupportingDataFile
    {
        public List<T> NeededFiles { get; private set; }

        protected ManifestUploadResultBase(List<T> data, HttpStatusCode? statusCode = null)
            : base(statusCode)
        {
            NeededFiles = data;
        }
    }

    /// <summary>
    /// Sample manifest result; NeededFiles lists the samples that still have to be uploaded.
    /// </summary>
    [DebuggerDisplay("Manifest Result: {Status} {StatusCode}")]
    public class ManifestUploadResult : ManifestUploadResultBase<Sample>
    {
        public ManifestUploadResult(List<Sample> data, HttpStatusCode? statusCode = null)
            : base(data, statusCode)
        {
        }
    }

    /// <summary>
    /// Amxd manifest result; NeededFiles lists the Amxd files that still have to be uploaded.
    /// </summary>
    [DebuggerDisplay("Manifest Amxd Result: {Status} {StatusCode}")]
    public class AmxdManifestUploadResult : ManifestUploadResultBase<Amxd>
    {
        public AmxdManifestUploadResult(List<Amxd> data, HttpStatusCode? statusCode = null)
            : base(data, statusCode)
        {
        }
    }
}
