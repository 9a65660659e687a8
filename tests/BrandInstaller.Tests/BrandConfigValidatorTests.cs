/*
 * Checks that the brand.json shipped with the tests deserializes and passes validation, and that
 * Validate returns every problem in a config at once.
 */
using System.Text.Json;
using BrandInstaller.Configuration;

namespace BrandInstaller.Tests;

public class BrandConfigValidatorTests
{
    [Fact]
    public void Shipped_brand_json_loads_and_validates()
    {
        // Same options as App.LoadBrandConfig.
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "brand.json"));
        var config = JsonSerializer.Deserialize<BrandConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        Assert.Empty(BrandConfigValidator.Validate(config));
        // The shipped file must also select installer mode, not just be valid.
        Assert.True(config.IsInstallerMode);
    }

    [Fact]
    public void Validate_lists_every_problem()
    {
        var config = TestSupport.Config();
        config.Company.Name = " ";
        config.Mode = "portable";
        config.Protocol.Enabled = true;

        var errors = BrandConfigValidator.Validate(config);

        // Exactly three messages come back, so validation goes on after the first problem. A name
        // of only a space counts as missing.
        Assert.Equal(3, errors.Count);
        Assert.Contains("Company.Name is required.", errors);
        Assert.Contains("Protocol.Name is required when Protocol is enabled.", errors);
        Assert.Contains(errors, e => e.StartsWith("Mode 'portable'"));
    }
}
