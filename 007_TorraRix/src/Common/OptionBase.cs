/*
 * Lets options objects fill themselves from configuration, either from the root or from a named
 * section, and optionally check their own properties. Validation walks the public properties and
 * reads NotNull, Required and Range attributes from each one, throwing on the first failure. When
 * auto-reload is on, every configuration change binds the same object again with the same
 * settings.
 */
namespace TorraRix.Common;

using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Configuration;

public interface IOptionBase
{
	void ValidateProperties();
}

/// <inheritdoc/>
public abstract class OptionBase : IOptionBase
{
	public OptionBase() 
	{
	}

	public OptionBase(IConfiguration config, string? configSectionName = null, bool validate = false, bool autoReload = true)
	{
		Bind(config, configSectionName, validate, autoReload);
	}

	/// <summary>
	/// Change tokens fire only once, so each bind fetches a fresh reload token and registers on it,
	/// which keeps later reloads chained.
	/// </summary>
	private void Bind(IConfiguration config, string? configSectionName = null, bool validate = false, bool autoReload = true)
	{
		if (string.IsNullOrEmpty(configSectionName))
			config.Bind(this);
		else
		{
			var section = config.GetSection(configSectionName);
			// A missing section throws only when validating; otherwise binding an absent section
			// leaves the current property values unchanged.
			if (validate && !section.Exists())
				throw new ArgumentException($"Configuration section '{configSectionName}' not found!", nameof(configSectionName));
			section.Bind(this);
		}

		if (validate)
			ValidateProperties();

		// The callback receives the configuration as its state and binds again, which validates
		// again if that was requested.
		if (autoReload)
			config.GetReloadToken().RegisterChangeCallback(t => Bind((t as IConfiguration)!, configSectionName, validate, autoReload), config);
	}

	public virtual void ValidateProperties()
	{
		// Reads the public instance properties of the runtime type, so properties declared on
		// derived options classes are checked too.
		foreach (var prop in GetType().GetProperties())
			this.ValidateProperty(prop);
	}
}

public static class Optionextensions
{
	/// <summary>
	/// Validates a property in an IOptionBase-derived options object.
	/// </summary>
	internal static void ValidateProperty<TOptions>([NotNull] this TOptions options, PropertyInfo prop) where TOptions : IOptionBase
	{
		foreach (var att in prop.GetCustomAttributes(false))
		{
			// This is the code-analysis NotNull attribute; a value-type property is boxed, so it
			// never trips this check.
			if (att is NotNullAttribute && prop.GetValue(options) == null)
				throw new ArgumentNullException(prop.Name, $"Property {prop.Name} cannot be null.");
			else if (att is RequiredAttribute && prop.PropertyType.IsClass)
			{
				var propVal = prop.GetValue(options);
				// A string counts as missing when it is empty as well as when it is null.
				// Value-type properties skip Required because IsClass is false for them.
				if (propVal == null || (prop.PropertyType == typeof(string) && string.IsNullOrEmpty(propVal as string)))
					throw new ArgumentNullException(prop.Name, $"Property {prop.Name} is not specified.");
			}
			else if (att is RangeAttribute rangeAtt && prop.PropertyType.IsNumeric())
			{ 
				var propVal = prop.GetValue(options);
				// Only properties whose type passes IsNumeric are range-checked; for example
				// Range(1, 10) on an int holding 0 throws.
				if (!rangeAtt.IsValid(propVal))
					throw new ArgumentNullException(prop.Name, $"Property {prop.Name} is out of the range of valid values. Value: {propVal}");
			 }
		}
	}

	/// <summary>
	/// Validates a property in an IOptionBase-derived options object.
	/// </summary>
	public static void ValidateProperty<TOptions, TProperty>([NotNull] this TOptions options, [NotNull] Expression<Func<TOptions, TProperty>> property) where TOptions : IOptionBase
	{
		// Only a direct property access such as o => o.Port is validated; any other lambda shape
		// is ignored without error.
		if (property.Body is MemberExpression me)
			if (me.Member is PropertyInfo pi)
				options.ValidateProperty(pi);
	}
}
