/*
 * A scanned aircraft.cfg reading is mapped to a model scan by ModelScanMapping, which trims the
 * title and shortens the path. It also sets the package source and drops contradictory figures.
 * ModelMatching picks a type from alias entries. ModelFigureRules accepts a figure only when
 * enough scans agree on it.
 */
using BelveRo.Core.ModelScans;

namespace BelveRo.Tests.Core;

public sealed class ModelScansTests
{
    [Fact]
    public void A_reading_maps_to_a_scan_with_its_package_path_and_sane_figures()
    {
        var r = new ModelScanReading("Citation CJ3 ", "", "", "ATCCOM.AC_MODEL_C25B.0.text", "CESSNA", "airplane",
            2.2, 1, 8540, 13870, 14500, 776, 6, 6.7, 700, 0, 45000, 0, 90, 100,
            @"C:\Users\p\AppData\Community\acme-cj3\SimObjects\Airplanes\cj3\aircraft.cfg");
        var s = ModelScanMapping.ToScan(r);

        // The trailing space in the reading's title is trimmed.
        Assert.Equal("Citation CJ3", s.Title);
        // The stored path starts below the Community folder, which also sets the package source to
        // Community.
        Assert.Equal(@"acme-cj3\SimObjects\Airplanes\cj3\aircraft.cfg", s.AircraftCfgPath);
        Assert.Equal(ModelPackageSource.Community, s.PackageSource);
        Assert.Equal(2, s.Engines);
        Assert.Equal(414.7, s.DesignCruiseKt);
        Assert.Null(s.EstimatedCruiseKt);
        // A zero-fuel weight above the gross weight contradicts it and is dropped.
        Assert.Null(s.MaxZeroFuelWeightLb);
        // Forward slashes are accepted, and the root comes back with backslashes, ending at the
        // package folder.
        Assert.Equal(@"C:\Users\p\AppData\Community\acme-cj3",
            ModelScanMapping.PackageRoot(@"C:/Users/p/AppData/Community/acme-cj3/SimObjects/Airplanes/cj3/aircraft.cfg"));
    }

    [Fact]
    public void A_not_this_type_alias_on_the_key_withholds_the_type_from_the_package_rule()
    {
        var keys = ModelIdentity.Keys("Citation CJ3", "acme-cj3");
        // The key entry rules out CJ2 for this model. The package alias to CJ2 is then skipped,
        // the CJ3 package alias wins, and CJ2 is reported as blocked.
        ModelAliasEntry[] aliases =
        [
            new(ModelMatchBy.Key, keys.Key!, "Citation CJ2", NotType: true),
            new(ModelMatchBy.Package, "acme-cj3", "Citation CJ2"),
            new(ModelMatchBy.Package, "acme-cj3", "Citation CJ3"),
        ];
        var match = ModelMatching.Aliases(keys, aliases);
        Assert.Equal("Citation CJ3", match.TypeName);
        Assert.Equal(ModelMatchRule.PackageAlias, match.Rule);
        Assert.Contains("Citation CJ2", match.BlockedTypes);
    }

    [Fact]
    public void Scans_agree_on_a_figure_only_when_enough_fall_within_the_percent()
    {
        // With both limits at 2, 4700 and 4712 lie within 2% of each other and yield 4712. 5200 is
        // too far from either, so the pair [4700, 5200] gives null.
        Assert.Equal(4712, ModelFigureRules.Agreed([4700, 4712, 5200], 2, 2));
        Assert.Null(ModelFigureRules.Agreed([4700, 5200], 2, 2));
    }
}
