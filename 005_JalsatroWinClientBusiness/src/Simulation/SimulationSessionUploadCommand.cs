/*
 * Fakes the session-file upload. After a one-second delay it answers with status 200 and an
 * invented dependency list of _sampleCount samples, keyed File1, File2 and so on.
 * SimulationUploadProcess registers the absolute paths in this list as virtual files.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsatro.WinClient.Business.Commands;
using Jalsatro.Api;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business.Simulation
{
    public class SimulationSessionUploadCommand : UploadSessionFileCommandBase
    {
        private readonly int _sampleCount;

        public SimulationSessionUploadCommand(string localPath, string relativePath, PersistedRevision revision, IApiClient apiClient, int sampleCount)
            : base(Applications.AudioProjectType.Ableton, localPath, relativePath, revision, apiClient)
        {
            _sampleCount = sampleCount;
        }

        protected override async Task<ApiResponse<SessionUploadResponse>> UploadProject()
        {
            await Task.Delay(1000)
                ;
            var deps = new Dictionary<string, SampleDependency>();

            for (var i = 1; i <= _sampleCount; i++)
            {
                var name = $"TestSample{i}.mp3";
                // Size grows with the index: sample 3 targets 6 MB, which draws 450 to 749 units
                // of 10,000 bytes.
                deps.Add("File" + i, new SampleDependency{Filename = name, FileSize = SimulationUtils.GetSize(2 * i, false), AbsolutePath = "Q:\\temp\\samples\\" + name, RelativePath = "/samples/" + name });   
            }

            var response = new SessionUploadResponse {
                ProjectUuid = Revision.ProjectUuid.GetValueOrDefault(Guid.NewGuid()),
                Uuid = Revision.RevisionUuid.GetValueOrDefault(Guid.NewGuid()),
                Dependencies = deps 
            };

            return new ApiResponse<SessionUploadResponse> {
                StatusCode = 200,
                Data = response
            };
        }
    }
}
