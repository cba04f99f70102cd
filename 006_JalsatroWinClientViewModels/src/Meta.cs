/*
 * Defines plain enums for project list and toast states, and two flag enums whose combined members
 * are unions of single bits.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Jalsatro.WinClient.ViewModels
{
	public enum ProjectListState
	{
        [SuppressMessage("ReSharper", "UnusedMember.Global")]
        JalsatroOnlyNone = 0,
		EverywhereNone = 1,
		JalsatroOnlyWithSynced = 2,
		EverywhereWithSynced = 3,
		EverywhereWithUnsynced = 4,
		EverywhereWithAll = 5
	}

	public enum ToastIcon
	{
		None = 0,
		Info = 1,
		Warning = 2,
		Error = 3
	}
}
namespace Jalsatro.WinClient.ViewModels.Properties
{
	[Flags]
	public enum ImplicitUseKindFlags
	{
		/// <summary>
		/// Default equals Access | Assign | InstantiatedWithFixedConstructorSignature (1+2+4=7),
		/// without the 8 bit.
		/// </summary>
		Default = 7,
		Access = 1,
		Assign = 2,
		InstantiatedWithFixedConstructorSignature = 4,
		InstantiatedNoFixedConstructorSignature = 8
	}
}
namespace Jalsatro.WinClient.ViewModels.Properties
{
	[Flags]
	public enum ImplicitUseTargetFlags
	{
		Default = 1,
		Itself = 1,
		Members = 2,
		/// <summary>
		/// Itself | Members, so 1+2=3.
		/// </summary>
		WithMembers = 3
	}
}
