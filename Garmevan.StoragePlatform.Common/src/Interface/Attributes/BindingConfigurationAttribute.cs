/*
 * Holds a binding-configuration name for an interface, set through the constructor or the
 * property. ToString returns that name unchanged, so printing the attribute shows the name.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface.Attributes
{
	/// <summary>
	/// Logical name of the .net binding configuration.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class BindingConfigurationAttribute : Attribute
	{
		public BindingConfigurationAttribute(string bindingConfiguration)
		{
			BindingConfiguration = bindingConfiguration;
		}

		public string BindingConfiguration { get; set; }

		public override string ToString()
		{
			return BindingConfiguration;
		}
	}
}
