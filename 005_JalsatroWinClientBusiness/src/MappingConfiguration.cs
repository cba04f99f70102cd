/*
 * Registers the single Session to User map on AutoMapper's static Mapper; Configure must run
 * before any mapping.
 */
using AutoMapper;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business
{
    public static class MappingConfiguration
    {
        public static void Configure()
        {
            ConfigureUserMappings();
        }

        private static void ConfigureUserMappings()
        {
            Mapper.Initialize(cfg => cfg.CreateMap<Session, User>());
        }
    }
}
