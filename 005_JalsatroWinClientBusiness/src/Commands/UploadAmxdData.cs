/*
 * Serializable data-contract record for an Amxd upload; all of its members come from
 * UploadFileData<Amxd>.
 */
using System;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business.Commands
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class UploadAmxdData : UploadFileData<Amxd>
    {}
}
