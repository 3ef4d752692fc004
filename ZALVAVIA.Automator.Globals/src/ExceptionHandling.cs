/*
 * Turns error codes into WCF fault exceptions whose reason carries one localized text per
 * available culture, and reads the code or English text back out of a received fault. The
 * CreateFaultException overloads all go through BuildFaultReason, which on its first call fills a
 * shared culture cache from resource file names in the config Resources folder and loads their
 * resources. Each later call reuses that cache under a lock. Optionally the English text and any
 * exception messages are logged.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.ServiceModel;
using System;
using System.Globalization;

using ZALVAVIA.Automator.Resources;
using System.Resources;

namespace ZALVAVIA.Automator.Globals
{
    public static class ExceptionHandling
    {
        /// <summary>
        /// Returns the unique error code for the translation.
        /// </summary>
        /// <param name="fex"></param>
        /// <returns></returns>
        public static string GetExceptionCode(this System.ServiceModel.FaultException fex)
        {
            if (fex == null) return null;
            if (fex.Reason == null) return null;
            if (fex.Reason.Translations == null || fex.Reason.Translations.Count == 0) return null;

            // For a reason text such as "0x0000001A - Timeout" this returns "0x0000001A"; texts of
            // 10 characters or fewer make it return the whole reason string instead.
            if (fex.Reason.Translations[0].Text.Length > 10)
                return fex.Reason.Translations[0].Text.Substring(0, 10); //10 digits (0x00000000)
            else
                return fex.Reason.ToString();
        }

        /// <summary>
        /// Returns the default translation of an exception code. :) 
        /// </summary>
        /// <param name="fex"></param>
        /// <returns></returns>
        public static string GetDefaultTranslation(this System.ServiceModel.FaultException fex)
        {
            if (fex == null) return null;
            if (fex.Reason == null) return null;
            if (fex.Reason.Translations == null || fex.Reason.Translations.Count == 0) return null;

            foreach (var item in fex.Reason.Translations)
            {
                // The match on "en-US" is exact, so a translation tagged only "en" is skipped and
                // the method falls through to Reason.ToString().
                if (item.XmlLang.Equals("en-US"))
                {
                    return item.Text;
                }
            }

            return fex.Reason.ToString();
        }

        public static System.ServiceModel.FaultException<System.ServiceModel.ExceptionDetail> CreateFaultException(string code, Exception exc, bool loggException, params string[] data)
        {
            // Wraps exc in an ExceptionDetail so the fault carries the exception details alongside
            // the localized reason.
            return new System.ServiceModel.FaultException<System.ServiceModel.ExceptionDetail>(new System.ServiceModel.ExceptionDetail(exc),
                                                        ExceptionHandling.BuildFaultReason(code, exc, loggException, data));
        }

        public static System.ServiceModel.FaultException CreateFaultException(string code, bool loggException, params string[] data)
        {
            return new System.ServiceModel.FaultException(ExceptionHandling.BuildFaultReason(code, null, loggException, data));
        }

        public static System.ServiceModel.FaultException CreateFaultException(string code, params string[] data)
        {
            // The shortest overload always logs, passing loggException as true.
            return ExceptionHandling.CreateFaultException(code, true, data);

        }

        /// <summary>
        /// Cache for all culture infos
        /// </summary>
        private static List<System.Globalization.CultureInfo> _i18nCultures = new List<System.Globalization.CultureInfo>();


        private static System.ServiceModel.FaultReason BuildFaultReason(string code, Exception exc, bool loggException, params string[] data)
        {

            List<System.ServiceModel.FaultReasonText> reasons = new List<System.ServiceModel.FaultReasonText>();
 
            // The lock guards both the one-time fill of the culture cache and the building of the
            // reason texts, so concurrent callers never see a half-filled list.
            lock (ExceptionHandling._i18nCultures)
            {
                if (ExceptionHandling._i18nCultures.Count == 0)
                {
                    // make sure I18N is loaded at this stage
                    if (I18N.RMLocalizations == null || I18N.RMLocalizations.Count == 0)
                        I18N.LoadResources("en-US");

                    //Get all resource string names
                    var resourceNames = I18N.RMLocalizations.Keys.Where(k => k.EndsWith("." + I18N.DefaultCulture)).Select<string, string>(k => k.Substring(0, k.Length - (I18N.DefaultCulture.Length + 1))).ToList();

                    // Find all available cultures
                    // Overriding culture specific files can only exist in 'Resources' folder
                    var resPath = Path.Combine(Config.ConfigPath, "Resources");

                    // Only files matching this name pattern count as culture overrides; if none
                    // match, the cache falls back to the default culture further down.
                    var resFiles = Directory.GetFiles(resPath, "ZALVAVIA.Automator.*.resources.resx");

                    foreach (var resFile in resFiles)
                    {       // Extract culture name from file name convention
                        // Takes as many characters as the default culture name has, directly
                        // before ".resources.resx". With a default of "en-US",
                        // "ZALVAVIA.Automator.Errors.de-DE.resources.resx" yields "de-DE", so
                        // culture tags in file names must match the default's length.
                        var culture = resFile.Substring(resFile.IndexOf(".resources.resx") - I18N.DefaultCulture.Length, I18N.DefaultCulture.Length);
                        _i18nCultures.Add(new System.Globalization.CultureInfo(culture));

                        // Load available resource names for all cultures.
                        foreach (var resName in resourceNames)
                        {
                            // Loads every base resource name found for the default culture in this
                            // culture as well, so each cached culture can later be translated.
                            I18N.LoadCustomResources(resName, culture, true);

                        }
                    }

                    if (_i18nCultures.Count == 0)
                        _i18nCultures.Add(new System.Globalization.CultureInfo(I18N.DefaultCulture));
                }

                // Now build the fault reason
                foreach (var culture in _i18nCultures)
                {

                    // Each cached culture contributes one FaultReasonText, in the order the files
                    // were found.
                    var translation = I18N.L10N(code, culture.IetfLanguageTag);

                    if (data != null && data.Length > 0)
                    {
                        // When the text has no "{0}", one placeholder is appended per argument:
                        // "Timeout" with data ["a","b"] becomes "Timeout / {0} / {1}" and is
                        // formatted to "Timeout / a / b".
                        if (!translation.Contains("{0}"))
                        {
                            //as fallback add placeholders for all dada params
                            for (int i = 0; i < data.Length; i++)
                            {
                                translation += " / {" + i + "}";
                            }
                        }

                        // The "code - " prefix is added only when the text differs from the code,
                        // so a bare code is not shown twice.
                        if (translation.Equals(code))
                        {
                            reasons.Add(new System.ServiceModel.FaultReasonText(String.Format(translation, data), culture));
                        }
                        else
                        {
                            reasons.Add(new System.ServiceModel.FaultReasonText(code + " - " + String.Format(translation, data), culture));
                        }
                    }
                    else
                    {
                        if (translation.Equals(code))
                        {
                            reasons.Add(new System.ServiceModel.FaultReasonText(translation, culture));
                        }
                        else
                        {
                            reasons.Add(new System.ServiceModel.FaultReasonText(code + " - " + translation, culture));
                        }
                    }
                }

                //Log the message / exception
                if (loggException)
                {
                    //Now get the English translation
                    var defaultTranslation = I18N.L10N(code, "en");

                    // Unlike the reason texts, the log entry gets just one " {0}" when the
                    // placeholder is missing, so with data ["x","y"] only "x" is written.
                    if (data != null && data.Length > 0)
                    {
                        //we need to log also params so force it to have at least one {0}
                        if (!defaultTranslation.Contains("{0}"))
                            defaultTranslation += " {0}";

                        Logg.Error(code + " - " + String.Format(defaultTranslation, data));
                    }
                    else
                    {
                        Logg.Error(code + " - " + defaultTranslation);
                    }

                    if (exc != null)
                    {
                        // The exception message and inner exception message are joined with no
                        // separator, and a null message becomes an empty string.
                        Logg.Error(((exc.Message == null) ? "" : exc.Message) + ((exc.InnerException == null || exc.InnerException.Message == null) ? "" : exc.InnerException.Message));
                    }
                }

                // The FaultReason holds every culture's text; GetExceptionCode later reads the
                // first of these.
                return new System.ServiceModel.FaultReason(reasons);
            }
        }
    }
}
