/*
 * Collects command-line arguments of the form key=value into a dictionary at startup and lets
 * other code look up a value by key, getting an empty string when the key is absent.
 * StartupEventParam carries one parsed pair from the parser to the startup handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SendMessageTool
{
    public class StartupEventParam
    {
        public StartupEventParam()
        {
            textKey = string.Empty;
            textValue = string.Empty;
        }
        public string textKey { get; set; }
        public string textValue { get; set; }
    }

    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        static readonly char c_charParamParser = '=';
        public Dictionary<string, string> _dicStartupEvents;

        /// <summary>
        /// Each key=value argument becomes an entry, and arguments without '=' are skipped. A
        /// repeated key keeps its last value.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs eventStartup)
        {
            _dicStartupEvents = new Dictionary<string, string>();
            foreach (string param in eventStartup.Args)
            {
                StartupEventParam startupEventParam = ParseStartupEventParam(param);
                if (startupEventParam != null)
                {
                    _dicStartupEvents[startupEventParam.textKey] = startupEventParam.textValue;
                }
            }
        }

        private StartupEventParam ParseStartupEventParam(string param)
        {
            StartupEventParam startupEventParam = null;
            try
            {
                bool isContains = param.Contains(c_charParamParser);
                if (isContains)
                {
                    // Only the first two pieces are used: "a=b=c" splits into a, b and c, giving
                    // key "a" and value "b". "=x" gives an empty key, and "key=" gives an empty
                    // value.
                    string[] paramStr = param.Split(c_charParamParser);
                    if (paramStr.Length >= 2)
                    {
                        startupEventParam = new StartupEventParam();
                        int indexParam = 0;
                        startupEventParam.textKey = paramStr[indexParam++];
                        startupEventParam.textValue = paramStr[indexParam++];
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as one from a null argument, yields null, so the caller
                // skips that argument.
                startupEventParam = null;
            }

            return startupEventParam;
        }

        /// <summary>
        /// Application_Startup must have run first, since it creates the dictionary. A null or
        /// empty key, an empty dictionary or an unknown key all give an empty string.
        /// </summary>
        public string GetStartupEventParam(string key)
        {
            string value = string.Empty;
            if (string.IsNullOrEmpty(key))
            {
                return value;
            }

            if (_dicStartupEvents.Count<=0)
            {
                return value;
            }

            if (_dicStartupEvents.ContainsKey(key))
            {
                value = _dicStartupEvents[key];
            }

            return value;
        }

    }
}
