/*
 * Compiles a preview stylesheet for one profile from user theme settings. A JSON file under
 * ~/css/sass maps configuration keys to LESS variable names, and each set value is turned into a
 * CSS string. Any variable still missing or blank is filled from a built-in palette picked by the
 * default skin id. The values go to dotless as parameters while it compiles the skin's style.less
 * and then, if present, style-{profileId}.less, and the two outputs are joined. The whole path
 * reads files through HttpContext.Current, so it runs only inside a web request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web;
using dotless.Core;
using dotless.Core.configuration;
using dotless.Core.Input;
using Newtonsoft.Json;

namespace SaaS.WebUI.Services.Controllers
{
    /// <summary>
    /// Holds no per-call state; the default palettes are only read, so every call recomputes from
    /// the files on disk.
    /// </summary>
    public static class StylesGeneratorController
    {

        /// <summary>
        /// Gets the style from less file using the configuration passed.
        /// </summary>
        /// <param name="configuration">Mapping of LESS variables and values to set.</param>
        /// <param name="profileId">Profile id.</param>
        public static string GetPreviewStyleForITSM(Dictionary<string, object> configuration, string profileId)
        {
            // Null inputs are treated as no settings and an empty profile id, which makes the
            // profile lookup look for style-.less.
            if (configuration == null) configuration = new Dictionary<string, object>();
            if (profileId == null) profileId = "";

            //get the mapping between less vars and the configuration keys
            var cssMappingFile = HttpContext.Current.Server.MapPath("~/css/sass/mapping-itsmAppTemplate.json");

            if(!File.Exists(cssMappingFile))
                throw new Exception(S._S("CSS mapping file could not be found"));

            // JSON keys are configuration keys and JSON values are LESS variable names: with
            // mapping {"primary":"theme-color"} and setting primary = "#FF8000", values gets
            // theme-color = rgba(255,128,0,1).
            Dictionary<string, string> lessVarCSSVarMapping = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(cssMappingFile));
            Dictionary<string, string> values = new Dictionary<string, string>();

            foreach (var item in lessVarCSSVarMapping)
            {
                var values_item_key = item.Value;

                // Null settings are skipped, and non-string settings become an empty string that
                // is later replaced by the default. Two mapping entries naming the same LESS
                // variable make Add throw ArgumentException.
                if (configuration.ContainsKey(item.Key) && configuration[item.Key] != null)
                    values.Add(values_item_key, GetCssValue(configuration[item.Key]));
            }

            // Defaults only fill gaps: a variable that is absent or whitespace-only takes the
            // palette value, while a non-blank setting wins.
            foreach (var defaultValue in GetDefaultValuesForSkin(AppLoaderConfig.DefaultSkinID))
            {
                if (values.ContainsKey(defaultValue.Key))
                {
                    if (string.IsNullOrWhiteSpace(values[defaultValue.Key]))
                    {
                        values[defaultValue.Key] = defaultValue.Value;
                    }
                }
                else
                {
                    values.Add(defaultValue.Key, defaultValue.Value);
                }
            }

            LessParameters lParam = new LessParameters { ScriptArguments = values };

            // Caching is off so each preview compiles afresh, and colour compression is off so
            // colours are emitted as written rather than shortened.
            DotlessConfiguration config = new DotlessConfiguration
            {
                Web = true,
                LessSource = typeof(VirtualFileReader),
                Logger = typeof(LessLogger),
                CacheEnabled = false,
                DisableColorCompression = true
            };
            AspNetContainerFactory containerFactory = new AspNetContainerFactory();
            ParameterDecorator pDecorator = new ParameterDecorator(new EngineFactory(config).GetEngine(containerFactory), lParam);

            var lessFile = HttpContext.Current.Server.MapPath($"~/skins/{AppLoaderConfig.DefaultSkinID}/style.less");
            string result = pDecorator.TransformToCss(File.ReadAllText(lessFile), lessFile);
            // Captured now because pDecorator is replaced below, and its flag would then describe
            // only the profile compile.
            bool mainTransformationSuccessful = pDecorator.LastTransformationSuccessful;

            var profileLessFile = HttpContext.Current.Server.MapPath($"~/skins/{AppLoaderConfig.DefaultSkinID}/style-{profileId}.less");
            // A fresh decorator gives the profile compile its own success flag.
            pDecorator = new ParameterDecorator(new EngineFactory(config).GetEngine(containerFactory), lParam);
            if (File.Exists(profileLessFile))
                result += pDecorator.TransformToCss(File.ReadAllText(profileLessFile), profileLessFile);

            // If either compile failed, the caller gets an empty string rather than partial CSS.
            if (!mainTransformationSuccessful || !pDecorator.LastTransformationSuccessful)
            {
                var lessEngine = (LessEngine)((ParameterDecorator)pDecorator.Underlying).Underlying;

                var error = string.Empty;
                return error;
            }

            // Main skin CSS comes first and profile CSS after it, so profile rules come later in
            // the cascade.
            return result; ;
        }

        private static string GetCssValue(object data)
        {
            // Only strings starting with # are converted. Other strings, such as named colours,
            // pass through unchanged, and non-strings become empty. An invalid hex string makes
            // FromHtml throw.
            if (data == null || !(data is string)) return string.Empty;
            string strData = (string)data;
            if (strData.StartsWith("#"))
            {
                // After the step below, the channels are kept shifted: A holds red, R green, G
                // blue and B alpha, which is how an eight-digit value already parses.
                Color c = ColorTranslator.FromHtml(strData);
                // #RRGGBBAA is read as AARRGGBB; #RGB and #RRGGBB have no alpha digits
                if (strData.Length != 9)
                    c = Color.FromArgb(c.R, c.G, c.B, c.A);
                // Alpha is B/255 rounded to two places, with a comma swapped for a dot under
                // cultures that write one. #FF8000 parses as A=255,R=255,G=128,B=0, is shifted to
                // A=255,R=128,G=0,B=255 and gives rgba(255,128,0,1). #11223344 gives
                // rgba(17,34,51,0.27), as 68/255 rounds to 0.27.
                string hex_opacity = Convert.ToString(Math.Round((decimal)c.B / new decimal(255), 2)).Replace(",", ".");
                return string.Format("rgba({0},{1},{2},{3})", c.A, c.R, c.G, hex_opacity);
            }

            return strData;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test. cdltheme2 is checked first because any id
        /// containing it also contains cdltheme: CDLTheme2-Blue gets DefaultValuesForCdlTheme2Skin,
        /// CdlTheme-Blue gets DefaultValuesForCdlThemeSkin, and anything else gets the light
        /// palette.
        /// </summary>
        private static Dictionary<string, string> GetDefaultValuesForSkin(string skinId)
        {
            if (skinId.ToLower().Contains("cdltheme2"))
                return DefaultValuesForCdlTheme2Skin;
            else if (skinId.ToLower().Contains("cdltheme"))
                return DefaultValuesForCdlThemeSkin;

            return DefaultValuesForLightSkin;
        }

        /// <summary>
        /// Palette keys are LESS variable names, the same keys as the values built from the
        /// mapping. Entries are copied into that dictionary as they are, so they bypass GetCssValue
        /// and stay hex strings.
        /// </summary>
        private static Dictionary<string, string> DefaultValuesForCdlTheme2Skin = new Dictionary<string, string>()
        {
          {"theme-color", "#262626" },
          {"theme-background-color", "#E5E5E5" },
          {"theme-link-color", "#007FA2" },
          {"theme-border-color", "#FFFFFF" },
          {"theme-over-background-color", "#D8D8D8" },
          {"theme-selected-background-color", "#D9E4EA" },
          {"theme-panel-background-color", "#FFFFFF" },
          {"theme-panel-header-color", "#222222" },
          {"theme-panel-header-background-color", "#FFFFFF" },
          {"theme-panel-grid-background-color-alt", "#F2F2F2" },
          {"theme-button-color", "#007FA2" },
          {"theme-button-background-color", "#FFFFFF" },
          {"theme-button-alt-background-color", "#2286BB" },
          {"theme-button-alt-color", "#FFFFFF" },
          {"theme-button-disabled-color", "#A6A6A6" },

          {"theme-frame-color", "#FFFFFF" },
          {"theme-frame-background-color", "#262626" },
          {"theme-frame-alt-background-color", "#262626" },
          {"theme-frame-link-color", "#FFFFFF" },
          {"theme-frame-link-over-color", "#FFFFFF" },
          {"theme-frame-active-color", "#2286BB" },
          {"theme-frame-role-text-color", "#FFFFFF" },
          {"theme-workspace-selector-color", "#262626" },
          {"theme-workspace-selector-background-color", "#FFFFFF" },
          {"theme-workspace-subtab-text-color", "#000000" },
          {"theme-workspace-border-color", "#BFBFBF" }
        };

        private static Dictionary<string, string> DefaultValuesForCdlThemeSkin = new Dictionary<string, string>()
        {
          {"theme-color", "#222222" },
          {"theme-background-color", "#F5F5F5" },
          {"theme-link-color", "#2286BB" },
          {"theme-border-color", "#FFFFFF" },
          {"theme-over-background-color", "#F4F4F4" },
          {"theme-selected-background-color", "#DEEDFC" },
          {"theme-panel-background-color", "#FFFFFF" },
          {"theme-panel-header-color", "#222222" },
          {"theme-panel-header-background-color", "#FFFFFF" },
          {"theme-panel-grid-background-color-alt", "#F2F2F2" },
          {"theme-button-color", "#2286BB" },
          {"theme-button-background-color", "#FFFFFF" },
          {"theme-button-alt-background-color", "#2286BB" },
          {"theme-button-alt-color", "#FFFFFF" },
          {"theme-button-disabled-color", "#A6A6A6" },

          {"theme-frame-color", "#2286BB" },
          {"theme-frame-background-color", "#FFFFFF" },
          {"theme-frame-alt-background-color", "#FFFFFF" },
          {"theme-frame-link-color", "#2286BB" },
          {"theme-frame-link-over-color", "#2286BB" },
          {"theme-frame-active-color", "#2286BB" },
          {"theme-frame-role-text-color", "#FFFFFF" },
          {"theme-workspace-selector-color", "#333333" },
          {"theme-workspace-selector-background-color", "#FFFFFF" },
          {"theme-workspace-subtab-text-color", "#000000" },
          {"theme-workspace-border-color", "#BFBFBF" }
        };

        /// <summary>
        /// Unlike the other palettes, this one uses short hex forms such as #FFF, which LESS
        /// accepts directly.
        /// </summary>
        private static Dictionary<string, string> DefaultValuesForLightSkin = new Dictionary<string, string>()
        {
          {"theme-background-color", "#E5E5E5"},
          {"theme-color", "#262626"},
          {"theme-link-color", "#2286BB"},
          {"theme-border-color", "#D9D9D9"},
          {"theme-selected-background-color", "#DEEDFC"},
          {"theme-over-background-color", "#E8E8E8"},
          {"theme-panel-background-color", "#FFF"},
          {"theme-panel-header-background-color", "#289AD7"},
          {"theme-panel-header-color", "#FFF"},
          {"theme-panel-grid-background-color-alt", "#000"},

          {"theme-frame-background-color", "#FFF" },
          {"theme-frame-alt-background-color", "#ECECF0" },
          {"theme-frame-color", "#222222" },
          {"theme-frame-link-color", "#2286BB" },
          {"theme-frame-link-over-color", "#FF0000" },
          {"theme-frame-active-color", "#FF0000" },
          {"theme-frame-role-text-color", "#BFBFBF" },
          {"theme-workspace-selector-background-color", "#555"},
          {"theme-workspace-selector-color", "#FFF"},
          {"theme-workspace-subtab-text-color", "#000"},
          {"theme-workspace-border-color", "#000"},

          {"theme-button-background-color", "#EBEBEB"},
          {"theme-button-color", "#333333"},
          {"theme-button-alt-background-color", "#289AD7"},
          {"theme-button-alt-color", "#FFF"},
          {"theme-button-disabled-color", "#A6A6A6"},
        };
    }
}
