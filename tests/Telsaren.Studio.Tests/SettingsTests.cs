/*
 * Checks the settings window against a headless Avalonia application: the assembly attribute
 * points the AvaloniaFact runner at SettingsTestApp, whose BuildAvaloniaApp sets up the headless
 * platform. The test points StudioPaths at a fresh temporary folder so the preferences it saves
 * stay out of the real app data. It then clears a check box, reads the preferences back from disk,
 * and filters the category list by search text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Views;

[assembly: AvaloniaTestApplication(typeof(Telsaren.Studio.Tests.SettingsTestApp))]

namespace Telsaren.Studio.Tests;

public sealed class SettingsTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SettingsTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class SettingsTests
{
    [AvaloniaFact]
    public void ASettingChangedInTheWindowIsSavedAtOnceAndTheSearchHidesOtherCategories()
    {
        var dataDirectory = Directory.CreateTempSubdirectory("telsaren-settings-").FullName;
        // Set before the window is built, so every save and load in the test goes to the temporary
        // folder; the finally block restores null and deletes the folder even when an assertion
        // fails.
        StudioPaths.AppDataOverride = dataDirectory;
        try
        {
            var window = new SettingsWindow(new Preferences(), AppearanceThemes.All, AppearanceThemes.DefaultTheme,
                StudioLicensing.CreateLicenseService());

            var autoFormat = window.FindControl<CheckBox>("AutoFormatCheck")!;
            Assert.True(autoFormat.IsChecked);
            autoFormat.IsChecked = false;
            // Loading from disk, not reading the window's Preferences object, shows the change was
            // written at once, with no separate Save step.
            Assert.False(PreferencesService.Load().AutoFormat);

            window.FindControl<TextBox>("SearchBox")!.Text = "git";
            // The text box raises TextChanged through the dispatcher, after the text is set.
            Dispatcher.UIThread.RunJobs();
            Assert.True(window.FindControl<ListBoxItem>("CategoryGit")!.IsVisible);
            // With "git" as the search text, the Git category stays visible and License is hidden.
            Assert.False(window.FindControl<ListBoxItem>("CategoryLicense")!.IsVisible);
        }
        finally
        {
            StudioPaths.AppDataOverride = null;
            Directory.Delete(dataDirectory, recursive: true);
        }
    }
}
