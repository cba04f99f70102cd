using System;

namespace Jalsatro.WinClient.ViewModels.Properties
{
	/// <summary>
	/// Marks a member that holds HTML element attributes; the name is optional here.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = true)]
	public sealed class HtmlElementAttributesAttribute : Attribute
	{
		public HtmlElementAttributesAttribute()
		{
		}

		public HtmlElementAttributesAttribute([NotNull] string name)
		{
			this.Name = name;
		}

		[NotNull]
		public string Name { get; private set; }
	}

	/// <summary>
	/// Unlike the element-attributes marker, this one always requires a name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = true)]
	public sealed class HtmlAttributeValueAttribute : Attribute
	{
		public HtmlAttributeValueAttribute([NotNull] string name)
		{
			this.Name = name;
		}

		[NotNull]
		public string Name { get; private set; }
	}

	/// <summary>
	/// RazorGenerator annotation attribute; indicates that the marked parameter or method is a Razor section.
	/// Use this attribute for custom wrappers similar to
	/// <c>System.Web.WebPages.WebPageBase.RenderSection(String)</c>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Method, Inherited = true)]
	public sealed class RazorSectionAttribute : Attribute
	{
		/// <summary>
		/// Carries no data; its presence alone marks the section.
		/// </summary>
		public RazorSectionAttribute()
		{
		}
	}
}
