// Stand-in for the Samsung.OneUI.WPF.AppTheme package, which no reachable registry serves. It keeps
// the resource dictionary URIs App hands it and merges the chosen theme's dictionaries into the
// application's resources, swapping them when the theme setting changes.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Samsung.OneUI.WPF.AppTheme
{
    public enum AppThemeSettings
    {
        LIGHT,
        DARK
    }

    public class AppThemeProvider
    {
        public static AppThemeProvider Instance { get; } = new AppThemeProvider();

        private List<string> lightThemeUris = new List<string>();
        private List<string> darkThemeUris = new List<string>();
        private readonly List<ResourceDictionary> mergedDictionaries = new List<ResourceDictionary>();

        public void InitializeAppTheme(AppThemeSettings setting, List<string> light, List<string> dark, List<string> highContrast)
        {
            lightThemeUris = light;
            darkThemeUris = dark;
            SetAppThemeSetting(setting);
        }

        public void SetAppThemeSetting(AppThemeSettings setting)
        {
            var resources = Application.Current.Resources.MergedDictionaries;
            foreach (ResourceDictionary dictionary in mergedDictionaries)
            {
                resources.Remove(dictionary);
            }
            mergedDictionaries.Clear();
            foreach (string uri in setting == AppThemeSettings.DARK ? darkThemeUris : lightThemeUris)
            {
                var dictionary = new ResourceDictionary { Source = new Uri(uri, UriKind.Absolute) };
                mergedDictionaries.Add(dictionary);
                resources.Add(dictionary);
            }
        }
    }
}
