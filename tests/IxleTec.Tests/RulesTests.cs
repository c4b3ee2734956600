/*
 * Checks, with no device or server, which colour an alert level maps to, how channel lists are
 * joined and split, and whether a location counts as inside South America, comparing fixed inputs
 * with expected results.
 */
using IxleTec.Code;
using IxleTec.DTO.Solicitud;
using IxleTec.ViewModels;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;

namespace IxleTec.Tests;

/// <summary>
/// Rules the map rests on that need neither phone nor server.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// Two colour lists with two and four entries, so a level can fall past the first list but
    /// still inside the second.
    /// </summary>
    private static readonly InfoColores[] Colores =
    [
        new() { Colores = "#00FF00,#FFFF00" },
        new() { Colores = "#00FF00,#FFFF00,#FF8000,#FF0000" },
    ];

    [Fact]
    public void ObtenerColor_TakesTheFirstListLongEnoughForTheLevel()
    {
        Assert.Equal(Color.FromArgb("#FFFF00"), ColoresUtility.ObtenerColor(Colores, "1"));
        // Level 3 is past the two-entry list, so the fourth colour of the second list is taken.
        Assert.Equal(Color.FromArgb("#FF0000"), ColoresUtility.ObtenerColor(Colores, "3"));
    }

    [Fact]
    public void ObtenerColor_PastEveryListOrNegative_IsGreen()
    {
        // No list has an entry at 4, and -1 is below every list, so both fall back to green.
        Assert.Equal(Colors.Green, ColoresUtility.ObtenerColor(Colores, 4));
        Assert.Equal(Colors.Green, ColoresUtility.ObtenerColor(Colores, -1));
    }

    [Fact]
    public void ObtenerColor_LevelThatIsNotANumber_Throws()
    {
        Assert.Throws<FormatException>(() => ColoresUtility.ObtenerColor(Colores, ""));
    }

    [Fact]
    public void ConvertChannels_JoinsWithoutRepeatsAndSplitsSkippingEmptyParts()
    {
        Assert.Equal("a|b", Common.ConvertChannels(["a", "b", "a"]));
        Assert.Equal(string.Empty, Common.ConvertChannels(new List<string>()));
        Assert.Equal(["a", "b"], Common.ConvertChannels("a||b|a|"));
        Assert.Empty(Common.ConvertChannels(" "));
    }

    [Fact]
    public void UsuarioEstaEnSudamerica_InsideOutsideAndNull()
    {
        Assert.True(MapViewModel.UsuarioEstaEnSudamerica(new Location(4.624335, -74.063644)));
        Assert.False(MapViewModel.UsuarioEstaEnSudamerica(new Location(40.4168, -3.7038)));
        Assert.False(MapViewModel.UsuarioEstaEnSudamerica(null!));
    }
}
