/*
 * Builds the device presets the mobile designer offers. A simulator catalogue becomes portrait and
 * landscape snapshots holding viewport size, safe insets, a text scale token, display scale,
 * direction and top exclusion rectangles. A short list of measured qualified presets sits beside
 * that catalogue. Device converts each pixel size to points and derives insets from the ipad,
 * homeButton and island flags, but takes snapshots, capture source and window modes from the
 * qualified preset with the same id when there is one. DeviceCatalogue inserts the inner Duo
 * preset and drops entries whose maximum OS version is below 17.0; Find resolves ids against it,
 * and ApplyTo copies a chosen snapshot onto a mutable scenario. The static properties rely on
 * declaration order, because Qualified and both Duo presets must exist before DeviceCatalogue runs
 * LoadSimulatorCatalogue.
 */
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.Models.MobileDesigner;

/// <summary>Published safe-area/font geometry captures.</summary>
public static class MobileDesignerScenarioPresets
{
    /// <summary>Current Xcode simulator catalogue converted from measured pixel dimensions and
    /// scale. Only classes with published physical safe-area/status-bar geometry remain qualified.</summary>
    private static MobileDesignerScenarioPreset[] LoadSimulatorCatalogue() => new[]
    {
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-18-Pro", "iPhone 18 Pro", 1206, 2622, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-18-Pro-Max", "iPhone 18 Pro Max", 1320, 2868, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-Duo", "iPhone Duo", 1398, 2034, 3, ipad: false, homeButton: false, island: true, maximumOS: "65535.255.255"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-17-Pro", "iPhone 17 Pro", 1206, 2622, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-17-Pro-Max", "iPhone 17 Pro Max", 1320, 2868, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-17e", "iPhone 17e", 1170, 2532, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-Air", "iPhone Air", 1260, 2736, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-17", "iPhone 17", 1206, 2622, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-16-Pro", "iPhone 16 Pro", 1206, 2622, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-16-Pro-Max", "iPhone 16 Pro Max", 1320, 2868, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-16e", "iPhone 16e", 1170, 2532, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-16", "iPhone 16", 1179, 2556, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-16-Plus", "iPhone 16 Plus", 1290, 2796, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-15-Pro", "iPhone 15 Pro", 1179, 2556, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-15-Pro-Max", "iPhone 15 Pro Max", 1290, 2796, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-15", "iPhone 15", 1179, 2556, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-15-Plus", "iPhone 15 Plus", 1290, 2796, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-14-Pro", "iPhone 14 Pro", 1179, 2556, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-14-Pro-Max", "iPhone 14 Pro Max", 1290, 2796, 3),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-14", "iPhone 14", 1170, 2532, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-14-Plus", "iPhone 14 Plus", 1284, 2778, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-SE-3rd-generation", "iPhone SE (3rd generation)", 750, 1334, 2, homeButton: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-13-Pro", "iPhone 13 Pro", 1170, 2532, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-13-Pro-Max", "iPhone 13 Pro Max", 1284, 2778, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-13", "iPhone 13", 1170, 2532, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-13-mini", "iPhone 13 mini", 1080, 2340, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-12-Pro", "iPhone 12 Pro", 1170, 2532, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-12-Pro-Max", "iPhone 12 Pro Max", 1284, 2778, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-12", "iPhone 12", 1170, 2532, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-12-mini", "iPhone 12 mini", 1080, 2340, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-SE--2nd-generation-", "iPhone SE (2nd generation)", 750, 1334, 2, homeButton: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-11-Pro", "iPhone 11 Pro", 1125, 2436, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-11-Pro-Max", "iPhone 11 Pro Max", 1242, 2688, 3, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-11", "iPhone 11", 828, 1792, 2, island: false),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-XR", "iPhone Xʀ", 828, 1792, 2, island: false, maximumOS: "18.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-XS", "iPhone Xs", 1125, 2436, 3, island: false, maximumOS: "18.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-XS-Max", "iPhone Xs Max", 1242, 2688, 3, island: false, maximumOS: "18.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-X", "iPhone X", 1125, 2436, 3, island: false, maximumOS: "16.9.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-8", "iPhone 8", 750, 1334, 2, homeButton: true, maximumOS: "16.9.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-8-Plus", "iPhone 8 Plus", 1242, 2208, 3, homeButton: true, maximumOS: "16.9.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-7", "iPhone 7", 750, 1334, 2, homeButton: true, maximumOS: "15.255.255"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-7-Plus", "iPhone 7 Plus", 1242, 2208, 3, homeButton: true, maximumOS: "15.255.255"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-SE", "iPhone SE (1st generation)", 640, 1136, 2, homeButton: true, maximumOS: "15.255.255"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-6s", "iPhone 6s", 750, 1334, 2, homeButton: true, maximumOS: "15.255.255"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPhone-6s-Plus", "iPhone 6s Plus", 1242, 2208, 3, homeButton: true, maximumOS: "15.255.255"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-13-inch-M5-16GB", "iPad Pro 13-inch (M5) (16GB)", 2064, 2752, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-13-inch-M5-12GB", "iPad Pro 13-inch (M5)", 2064, 2752, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-11-inch-M5-16GB", "iPad Pro 11-inch (M5) (16GB)", 1668, 2420, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-11-inch-M5-12GB", "iPad Pro 11-inch (M5)", 1668, 2420, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-11-inch-M4-16GB", "iPad Pro 11-inch (M4) (16GB)", 1668, 2420, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-11-inch-M4-8GB", "iPad Pro 11-inch (M4)", 1668, 2420, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-13-inch-M4-16GB", "iPad Pro 13-inch (M4) (16GB)", 2064, 2752, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-13-inch-M4-8GB", "iPad Pro 13-inch (M4)", 2064, 2752, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air-13-inch-M4", "iPad Air 13-inch (M4)", 2048, 2732, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air-11-inch-M4", "iPad Air 11-inch (M4)", 1640, 2360, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-A16", "iPad (A16)", 1640, 2360, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air-13-inch-M3", "iPad Air 13-inch (M3)", 2048, 2732, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air-11-inch-M3", "iPad Air 11-inch (M3)", 1640, 2360, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air-11-inch-M2", "iPad Air 11-inch (M2)", 1640, 2360, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air-13-inch-M2", "iPad Air 13-inch (M2)", 2048, 2732, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-mini-A17-Pro", "iPad mini (A17 Pro)", 1488, 2266, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-11-inch-4th-generation-16GB", "iPad Pro (11-inch) (4th generation) (16GB)", 1668, 2388, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-11-inch-4th-generation-8GB", "iPad Pro (11-inch) (4th generation)", 1668, 2388, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-12-9-inch-6th-generation-16GB", "iPad Pro (12.9-inch) (6th generation) (16GB)", 2048, 2732, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-12-9-inch-6th-generation-8GB", "iPad Pro (12.9-inch) (6th generation)", 2048, 2732, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-10th-generation", "iPad (10th generation)", 1640, 2360, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air-5th-generation", "iPad Air (5th generation)", 1640, 2360, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-mini-6th-generation", "iPad mini (6th generation)", 1488, 2266, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-11-inch-3rd-generation", "iPad Pro (11-inch) (3rd generation)", 1668, 2388, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro-12-9-inch-5th-generation", "iPad Pro (12.9-inch) (5th generation)", 2048, 2732, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-9th-generation", "iPad (9th generation)", 1620, 2160, 2, ipad: true, homeButton: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air--4th-generation-", "iPad Air (4th generation)", 1640, 2360, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad--8th-generation-", "iPad (8th generation)", 1620, 2160, 2, ipad: true, homeButton: true, maximumOS: "26.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air--3rd-generation-", "iPad Air (3rd generation)", 1668, 2224, 2, ipad: true, homeButton: true, maximumOS: "26.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-mini--5th-generation-", "iPad mini (5th generation)", 1536, 2048, 2, ipad: true, homeButton: true, maximumOS: "26.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro--11-inch---2nd-generation-", "iPad Pro (11-inch) (2nd generation)", 1668, 2388, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro--12-9-inch---4th-generation-", "iPad Pro (12.9-inch) (4th generation)", 2048, 2732, 2, ipad: true),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro--11-inch-", "iPad Pro (11-inch) (1st generation)", 1668, 2388, 2, ipad: true, maximumOS: "26.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro--12-9-inch---3rd-generation-", "iPad Pro (12.9-inch) (3rd generation)", 2048, 2732, 2, ipad: true, maximumOS: "26.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad--7th-generation-", "iPad (7th generation)", 1620, 2160, 2, ipad: true, homeButton: true, maximumOS: "18.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro--10-5-inch-", "iPad Pro (10.5-inch)", 1668, 2224, 2, ipad: true, homeButton: true, maximumOS: "17.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro--12-9-inch---2nd-generation-", "iPad Pro (12.9-inch) (2nd generation)", 2048, 2732, 2, ipad: true, homeButton: true, maximumOS: "17.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad--6th-generation-", "iPad (6th generation)", 1536, 2048, 2, ipad: true, homeButton: true, maximumOS: "17.99.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro--9-7-inch-", "iPad Pro (9.7-inch)", 1536, 2048, 2, ipad: true, homeButton: true, maximumOS: "16.9.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Pro", "iPad Pro (12.9-inch) (1st generation)", 2048, 2732, 2, ipad: true, homeButton: true, maximumOS: "16.9.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad--5th-generation-", "iPad (5th generation)", 1536, 2048, 2, ipad: true, homeButton: true, maximumOS: "16.9.0"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-Air-2", "iPad Air 2", 1536, 2048, 2, ipad: true, homeButton: true, maximumOS: "15.255.255"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPad-mini-4", "iPad mini 4", 1536, 2048, 2, ipad: true, homeButton: true, maximumOS: "15.255.255"),
        Device("com.apple.CoreSimulator.SimDeviceType.iPod-touch--7th-generation-", "iPod touch (7th generation)", 640, 1136, 2, homeButton: true, maximumOS: "15.255.255"),
    };

    /// <summary>
    /// Builds one Duo snapshot whose second inset is fixed at 0 and third at 34, with right filling
    /// the fourth, the L text scale token and scale 3. A positive top also becomes a full-width
    /// exclusion of that height, so the inner portrait call (669×951, top 82) yields the rect
    /// 0,0,669,82, while calls with top 0 get no exclusions. These snapshots never pass through
    /// Device's Exclusions step, because Device returns IphoneDuoOuter before reaching it.
    /// </summary>
    private static MobileDesignerScenarioSnapshot Duo(
        string orientation, double width, double height, double top, double right, bool vertical) =>
        new(
            orientation,
            width,
            height,
            top,
            0,
            34,
            right,
            "UICTContentSizeCategoryL",
            3,
            MobileLayoutDirection.LeftToRight,
            top > 0 ? new[] { new MobileLayoutRect(0, 0, width, top) } : Array.Empty<MobileLayoutRect>())
        {
            // NavigationBarPlacement is set with an object initializer after construction rather
            // than as a constructor argument; vertical selects Vertical, otherwise Horizontal.
            NavigationBarPlacement = vertical
                ? MobileNavigationBarPlacement.Vertical
                : MobileNavigationBarPlacement.Horizontal
        };

    /// <summary>Qualified complete handoff axes (not the broad device catalogue).</summary>
    public static MobileDesignerScenarioPreset Iphone18Pro { get; } = new(
        "iphone-18-pro",
        "iPhone 18 Pro",
        "iOS 27.0 simulator capture (M2.D/M2.E geometry records)",
        new[]
        {
            new MobileDesignerScenarioSnapshot(
                "Portrait",
                402,
                874,
                62,
                0,
                34,
                0,
                "UICTContentSizeCategoryL",
                3,
                MobileLayoutDirection.LeftToRight,
                new[] { new MobileLayoutRect(0, 0, 402, 54) })
        });

    /// <summary>
    /// Three measured snapshots with no exclusions of their own. When Device takes the portrait one
    /// through SnapshotFor, its top of 47 (the catalogue row passes island: false) gains a 390×47
    /// exclusion, while the landscape ones have top 0 and stay as they are. The two landscape
    /// entries carry identical numbers.
    /// </summary>
    public static MobileDesignerScenarioPreset Iphone17e { get; } = new(
        "iphone-17e",
        "iPhone 17e",
        "iOS 27.0 simulator capture (M0.G geometry log)",
        new[]
        {
            new MobileDesignerScenarioSnapshot(
                "Portrait",
                390,
                844,
                47,
                0,
                34,
                0,
                "UICTContentSizeCategoryL",
                3,
                MobileLayoutDirection.LeftToRight,
                Array.Empty<MobileLayoutRect>()),
            new MobileDesignerScenarioSnapshot(
                "LandscapeLeft",
                844,
                390,
                0,
                47,
                20,
                47,
                "UICTContentSizeCategoryL",
                3,
                MobileLayoutDirection.LeftToRight,
                Array.Empty<MobileLayoutRect>()),
            new MobileDesignerScenarioSnapshot(
                "LandscapeRight",
                844,
                390,
                0,
                47,
                20,
                47,
                "UICTContentSizeCategoryL",
                3,
                MobileLayoutDirection.LeftToRight,
                Array.Empty<MobileLayoutRect>())
        });

    /// <summary>
    /// Both snapshots already hold a 32-point exclusion matching their top inset, so Device's
    /// Exclusions step returns them as they are. The portrait keyboard rectangle ends flush with
    /// the bottom edge: 973 + 403 = 1376.
    /// </summary>
    public static MobileDesignerScenarioPreset IpadPro13M5 { get; } = new(
        "ipad-pro-13-m5",
        "iPad Pro 13-inch (M5)",
        "iPadOS 27.0 simulator capture (M2.E rotation/keyboard records)",
        new[]
        {
            new MobileDesignerScenarioSnapshot(
                "Portrait",
                1032,
                1376,
                32,
                0,
                20,
                0,
                "UICTContentSizeCategoryL",
                2,
                MobileLayoutDirection.LeftToRight,
                new[] { new MobileLayoutRect(0, 0, 1032, 32) },
                new MobileLayoutRect(0, 973, 1032, 403)),
            new MobileDesignerScenarioSnapshot(
                "LandscapeLeft",
                1376,
                1032,
                32,
                0,
                20,
                0,
                "UICTContentSizeCategoryL",
                2,
                MobileLayoutDirection.LeftToRight,
                new[] { new MobileLayoutRect(0, 0, 1376, 32) })
        });

    /// <summary>
    /// Reaches the catalogue through the row named iPad Air 13-inch (M2), which Device maps to
    /// ipad-air-13. In each window mode the 32-point bar's origin is minus half the size difference
    /// from the 1024×1366 portrait: (1024 − 917) / 2 = 53.5 and (1366 − 1209) / 2 = 78.5. Each
    /// keyboard rect ends at the window's bottom edge, e.g. 884.5 + 324.5 = 1209.
    /// </summary>
    public static MobileDesignerScenarioPreset IpadAir13 { get; } = new(
        "ipad-air-13",
        "iPad Air 13-inch — windowed",
        "Physical iPadOS 27.0 capture (M2.E window/keyboard session)",
        new[]
        {
            new MobileDesignerScenarioSnapshot(
                "Portrait",
                1024,
                1366,
                32,
                0,
                20,
                0,
                "UICTContentSizeCategoryL",
                2,
                MobileLayoutDirection.LeftToRight,
                new[] { new MobileLayoutRect(0, 0, 1024, 32) },
                FloatingKeyboard: new MobileLayoutRect(346, 777.5, 334, 333.5))
        },
        new[]
        {
            new MobileDesignerWindowMode(
                "Windowed 917×1209",
                new MobileDesignerScenarioSnapshot(
                    "Portrait",
                    917,
                    1209,
                    10,
                    0,
                    10,
                    0,
                    "UICTContentSizeCategoryL",
                    2,
                    MobileLayoutDirection.LeftToRight,
                    new[] { new MobileLayoutRect(-53.5, -78.5, 917, 32) },
                    new MobileLayoutRect(0, 884.5, 917, 324.5))),
            new MobileDesignerWindowMode(
                "Windowed 744×929",
                new MobileDesignerScenarioSnapshot(
                    "Portrait",
                    744,
                    929,
                    10,
                    0,
                    10,
                    0,
                    "UICTContentSizeCategoryL",
                    2,
                    MobileLayoutDirection.LeftToRight,
                    new[] { new MobileLayoutRect(-140, -218.5, 744, 32) },
                    new MobileLayoutRect(0, 744.5, 744, 184.5))),
            new MobileDesignerWindowMode(
                "Windowed 580×656",
                new MobileDesignerScenarioSnapshot(
                    "Portrait",
                    580,
                    656,
                    10,
                    0,
                    10,
                    0,
                    "UICTContentSizeCategoryL",
                    2,
                    MobileLayoutDirection.LeftToRight,
                    new[] { new MobileLayoutRect(-222, -355, 580, 32) },
                    new MobileLayoutRect(0, 608, 580, 48))),
            new MobileDesignerWindowMode(
                "Narrow 536×575",
                new MobileDesignerScenarioSnapshot(
                    "Portrait",
                    536,
                    575,
                    10,
                    0,
                    10,
                    0,
                    "UICTContentSizeCategoryL",
                    2,
                    MobileLayoutDirection.LeftToRight,
                    new[] { new MobileLayoutRect(-244, -395.5, 536, 32) },
                    new MobileLayoutRect(0, 567.5, 536, 7.5)))
        });

    /// <summary>
    /// Unqualified preset that Device returns in place of the catalogue's iPhone Duo row, so that
    /// row's pixel size and flags are not used. Both snapshots use top 0 and right 84 with vertical
    /// navigation. Its id iphone-duo is what DeviceCatalogue matches to insert IphoneDuoInner right
    /// after it.
    /// </summary>
    public static MobileDesignerScenarioPreset IphoneDuoOuter { get; } = new(
        "iphone-duo",
        "iPhone Duo",
        "2026-10-25 measured outer window; simulated navigation",
        new[] { Duo("Portrait", 457, 678, 0, 84, true), Duo("LandscapeLeft", 678, 457, 0, 84, true) },
        IsQualified: false,
        SimulatorDeviceTypeId: "com.apple.CoreSimulator.SimDeviceType.iPhone-Duo",
        MaximumOSVersion: "65535.255.255");

    /// <summary>
    /// Not listed in LoadSimulatorCatalogue; it reaches DeviceCatalogue only through the SelectMany
    /// that follows iphone-duo. Its portrait uses a top inset of 82 with horizontal navigation,
    /// while its landscape has the outer shape: top 0, right 84, vertical.
    /// </summary>
    public static MobileDesignerScenarioPreset IphoneDuoInner { get; } = new(
        "iphone-duo-inner",
        "iPhone Duo (inner display)",
        "2026-10-25 measured inner window; simulated navigation",
        new[] { Duo("Portrait", 669, 951, 82, 0, false), Duo("LandscapeLeft", 951, 669, 0, 84, true) },
        IsQualified: false,
        SimulatorDeviceTypeId: "com.apple.CoreSimulator.SimDeviceType.iPhone-Duo",
        MaximumOSVersion: "65535.255.255");

    /// <summary>
    /// Device searches this list by preset id, so it must be initialized before DeviceCatalogue.
    /// Static property initializers run in declaration order, and moving DeviceCatalogue above this
    /// line would leave Qualified null during that search and make the type initializer throw.
    /// </summary>
    public static IReadOnlyList<MobileDesignerScenarioPreset> Qualified { get; } =
        new[] { Iphone18Pro, Iphone17e, IpadPro13M5, IpadAir13 };

    /// <summary>
    /// Expression-bodied, so it reads Iphone18Pro on each access; iphone-18-pro is also the id
    /// Device gives the catalogue's iPhone 18 Pro row, so Find resolves it.
    /// </summary>
    public static string DefaultDevicePresetId => Iphone18Pro.PresetId;
    /// <summary>
    /// Each catalogue row becomes a preset through Device, the iphone-duo preset is followed by
    /// IphoneDuoInner, and presets whose MaximumOSVersion parses below 17.0 are dropped: 16.9.0 and
    /// 15.255.255 rows go, while 17.99.0 rows stay. Version.Parse throws on a malformed version,
    /// which would fail type initialization. Source row order is kept.
    /// </summary>
    public static IReadOnlyList<MobileDesignerScenarioPreset> DeviceCatalogue { get; } = LoadSimulatorCatalogue()
        .SelectMany(preset => preset.PresetId == "iphone-duo"
            ? new[] { preset, IphoneDuoInner }
            : new[] { preset })
        .Where(preset => Version.Parse(preset.MaximumOSVersion) >= Version.Parse("17.0"))
        .ToArray();

    /// <summary>
    /// Turns one catalogue row into a preset with a portrait and a landscape snapshot. The island
    /// flag changes results only for phones without a home button, because homeButton is checked
    /// first and a home-button phone's top of 20 gives a bar of 20 either way.
    /// </summary>
    private static MobileDesignerScenarioPreset Device(
        string identifier,
        string name,
        int pixelWidth,
        int pixelHeight,
        double scale,
        bool ipad = false,
        bool homeButton = false,
        bool island = true,
        string maximumOS = "65535.255.255")
    {
        // The Duo row returns the shared IphoneDuoOuter instance, so its pixel size, flags and
        // maximumOS arguments have no effect.
        if (identifier == "com.apple.CoreSimulator.SimDeviceType.iPhone-Duo")
        {
            return IphoneDuoOuter;
        }

        // Four display names map to the ids of the Qualified presets; every other row takes the
        // last dot-separated segment of its identifier in lower case, e.g. ...iPhone-16-Pro
        // becomes iphone-16-pro. Names match exactly, so the (16GB) variants fall through to ids
        // such as ipad-pro-13-inch-m5-16gb.
        string id = name switch
        {
            "iPhone 18 Pro" => "iphone-18-pro",
            "iPhone 17e" => "iphone-17e",
            "iPad Pro 13-inch (M5)" => "ipad-pro-13-m5",
            "iPad Air 13-inch (M2)" => "ipad-air-13",
            _ => identifier.Split('.').Last().ToLowerInvariant()
        };
        // Non-null only for the four mapped names; it decides whether measured snapshots, capture
        // source and window modes replace the computed ones, and it sets the qualified flag passed
        // at the end.
        MobileDesignerScenarioPreset? measured =
            Qualified.FirstOrDefault(preset => preset.PresetId == id);
        // Points from pixels: 1206 / 3 = 402 and 2622 / 3 = 874 for iPhone 18 Pro, and 1620 / 2 =
        // 810 for the scale-2 iPads of that width.
        double width = pixelWidth / scale;
        double height = pixelHeight / scale;
        // iPads get 20 with a home button and 32 without. Phones get 20 with a home button; with
        // an island they get 62 at 402 points or wider and 59 otherwise, and without one they get
        // 47. iPhone 16 at 1179 / 3 = 393 points gets 59, and iPhone 17 Pro at 402 gets 62.
        double portraitTop = ipad
            ? homeButton ? 20 : 32
            : homeButton ? 20 : island ? (width >= 402 ? 62 : 59) : 47;
        // No bottom inset with a home button; otherwise 20 on iPad and 34 on phones.
        double portraitBottom = homeButton ? 0 : ipad ? 20 : 34;
        // Adds a full-width top exclusion to a snapshot that has none yet and a top inset of at
        // least 20. Snapshots with their own exclusions or a smaller top, such as phone landscapes
        // with top 0, come back as they were.
        MobileDesignerScenarioSnapshot Exclusions(MobileDesignerScenarioSnapshot snapshot)
        {
            // Existing exclusions win, so measured rectangles are never replaced.
            if (snapshot.SystemExclusions.Count > 0 || snapshot.SafeInsetTop < 20)
            {
                return snapshot;
            }

            // Island phones get a bar 8 points shorter than the top inset, never below 20: top 62
            // gives 54, matching the measured iPhone 18 Pro rectangle, and 59 gives 51. Other
            // devices use the whole top inset, e.g. 32 on an iPad without a home button.
            double bar = island && !ipad ? Math.Max(20, snapshot.SafeInsetTop - 8) : snapshot.SafeInsetTop;
            // The with expression copies the record with only SystemExclusions replaced, leaving
            // the input snapshot untouched.
            return snapshot with
            {
                SystemExclusions = new[] { new MobileLayoutRect(0, 0, snapshot.ViewportWidth, bar) }
            };
        }

        // A measured portrait snapshot is preferred when SnapshotFor returns one. Otherwise the
        // computed one is used; it starts with no exclusions, so Exclusions then adds the bar.
        MobileDesignerScenarioSnapshot portrait = Exclusions(
            measured?.SnapshotFor("Portrait") ??
            new(
                "Portrait",
                width,
                height,
                portraitTop,
                0,
                portraitBottom,
                0,
                "UICTContentSizeCategoryL",
                scale,
                MobileLayoutDirection.LeftToRight,
                Array.Empty<MobileLayoutRect>()));
        // The computed landscape swaps width and height. iPads keep the portrait top and bottom
        // with no side insets, and home-button phones get all four insets at 0. Other phones move
        // the portrait top to both side insets, with top 0 and bottom 21, so iPhone 16 Pro becomes
        // 874×402 with insets 0, 62, 21, 62. It reuses the portrait's text scale token so both
        // orientations agree.
        MobileDesignerScenarioSnapshot landscape = Exclusions(
            measured?.SnapshotFor("Landscape") ??
            new(
                "LandscapeLeft",
                height,
                width,
                ipad ? portraitTop : 0,
                (ipad || homeButton) ? 0 : portraitTop,
                homeButton ? 0 : (ipad ? portraitBottom : 21),
                (ipad || homeButton) ? 0 : portraitTop,
                portrait.TextScaleToken,
                scale,
                MobileLayoutDirection.LeftToRight,
                Array.Empty<MobileLayoutRect>()));
        // Without a measured preset, the window modes are null and the capture source is the
        // generic simulator text. The identifier and maximumOS are carried through, and maximumOS
        // is what DeviceCatalogue filters on.
        return new(
            id,
            name,
            measured?.CaptureSource ?? "Xcode simulator display profile; simulated safe areas",
            new[] { portrait, landscape },
            measured?.WindowModes,
            measured is not null,
            identifier,
            maximumOS);
    }

    /// <summary>
    /// Looks up a preset in DeviceCatalogue by id, case-insensitively, after mapping four short
    /// aliases to catalogue ids; it returns null when nothing matches. A null presetId throws
    /// NullReferenceException from ToLowerInvariant.
    /// </summary>
    public static MobileDesignerScenarioPreset? Find(string presetId)
    {
        // The switch matches on the lower-cased id, so IPAD-11 also maps to ipad-10th-generation.
        // Unmatched ids fall through as given, which works because the comparison below ignores
        // case.
        string id = presetId.ToLowerInvariant() switch
        {
            "iphone-se-3" => "iphone-se-3rd-generation",
            "ipad-mini-7" => "ipad-mini-a17-pro",
            "ipad-11" => "ipad-10th-generation",
            "ipad-air-11" => "ipad-air-11-inch-m2",
            _ => presetId
        };
        // The first match wins. Catalogue ids come from Device and IphoneDuoInner, so qualified
        // ids such as ipad-air-13 and both Duo ids resolve here.
        return DeviceCatalogue.FirstOrDefault(preset =>
            preset.PresetId.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies a snapshot's geometry onto a mutable scenario, overwriting each property listed
    /// below. Only those fields reach the scenario; a snapshot's FloatingKeyboard, for example, is
    /// not assigned.
    /// </summary>
    public static void ApplyTo(
        MobileDesignerScenario scenario,
        MobileDesignerScenarioSnapshot snapshot)
    {
        // Both arguments are checked before any assignment, so a null argument never leaves the
        // scenario half updated.
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(snapshot);

        // Viewport size and insets are in points, the unit Device produces by dividing pixels by
        // scale.
        scenario.ViewportWidth = snapshot.ViewportWidth;
        scenario.ViewportHeight = snapshot.ViewportHeight;
        scenario.SafeInsetTop = snapshot.SafeInsetTop;
        scenario.SafeInsetLeading = snapshot.SafeInsetLeading;
        scenario.SafeInsetBottom = snapshot.SafeInsetBottom;
        scenario.SafeInsetTrailing = snapshot.SafeInsetTrailing;
        scenario.TextScaleToken = snapshot.TextScaleToken;
        scenario.DisplayScale = snapshot.DisplayScale;
        scenario.Direction = snapshot.Direction;
        scenario.OrientationLabel = snapshot.OrientationLabel;
        scenario.NavigationBarPlacement = snapshot.NavigationBarPlacement;
        // Clearing and refilling keeps the scenario's own collection instance while dropping
        // exclusions left by an earlier snapshot; a snapshot with no exclusions leaves the list
        // empty.
        scenario.SystemExclusions.Clear();
        foreach (MobileLayoutRect rect in snapshot.SystemExclusions)
        {
            scenario.SystemExclusions.Add(rect);
        }
    }
}
