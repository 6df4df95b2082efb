/*
 * Turns command-line arguments into a lookup of named options. The constructor first expands each
 * @path argument into the non-blank, non-comment lines of that file. It then scans the combined
 * list for tokens starting with a dash and stores each under its full text, dash included. A value
 * comes from "-name=value" or from the next token when that does not start with a dash; a bare
 * flag gets an empty string. The getters only read the resulting dictionary, returning empty
 * strings or caller defaults when a name is missing or a value cannot be converted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using P1Infrastructure.Logging;

namespace P1Infrastructure.Utils
{
    public class ProgramArguments
    {
        /// <summary>
        /// Keys keep the leading dash, for example "-File", and a name seen more than once keeps
        /// its last value.
        /// </summary>
        private Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public ProgramArguments(string[] arguments)
        {
            try
            {
                var actualArgs = new List<string>();

                foreach (var argument in arguments)
                {
                    // Each line of an @file becomes one whole argument without splitting on
                    // spaces, so a line should hold a single token such as -in=a.raw. A missing
                    // @file is skipped silently, and @ lines inside a file are not expanded again.
                    if (argument.StartsWith("@"))
                    {
                        var atFile = argument.Substring(1);
                        if (File.Exists(atFile))
                        {
                            var atLines = File.ReadAllLines(atFile);
                            foreach (var line in atLines)
                            {
                                if (line != "" && !line.StartsWith('#'))
                                {
                                    actualArgs.Add(line);
                                }
                            }
                        }
                    }
                    else
                    {
                        actualArgs.Add(argument);
                    }
                }

                int numArguments = actualArgs.Count;
                for (int index = 0; index < numArguments; ++index)
                {
                    var arg = actualArgs[index];
                    // Tokens that neither start with a dash nor follow a name as its value are
                    // dropped. For example, "x -File jobs.txt -v" yields -File = "jobs.txt" and -v
                    // = "", and x is discarded.
                    if (arg.StartsWith("-"))
                    {
                        if (arg.Contains("="))
                        {
                            // Splitting at the first equals sign only keeps any later ones in the
                            // value, so -expr=a=b stores "a=b" under -expr.
                            var keyValue = arg.Split("=", 2);
                            if (keyValue.Length > 1)
                            {
                                // A value wrapped in double quotes, such as -out="my file.jpg", is
                                // stored as my file.jpg. Trim removes every leading and trailing
                                // quote.
                                if (keyValue[1].StartsWith("\"") && keyValue[1].EndsWith("\""))
                                {
                                    keyValue[1] = keyValue[1].Trim('"').TrimEnd('"');
                                }
                                if (_parameters.ContainsKey(keyValue[0]))
                                {
                                    _parameters[keyValue[0]] = keyValue[1];
                                }
                                else
                                {
                                    _parameters.Add(keyValue[0], keyValue[1]);
                                }
                            }
                        }
                        else if (index + 1 < numArguments)
                        {
                            var nextArg = actualArgs[index + 1];
                            if (!nextArg.StartsWith("-"))
                            {
                                if (_parameters.ContainsKey(arg))
                                {
                                    _parameters[arg] = nextArg;
                                }
                                else
                                {
                                    _parameters.Add(arg, nextArg);
                                }

                                // Skips the token that was just consumed as the value.
                                ++index;
                            }
                            else
                            {
                                if (_parameters.ContainsKey(arg))
                                {
                                    _parameters[arg] = "";
                                }
                                else
                                {
                                    _parameters.Add(arg, "");
                                }
                            }
                        }
                        else
                        {
                            if (_parameters.ContainsKey(arg))
                            {
                                _parameters[arg] = "";
                            }
                            else
                            {
                                _parameters.Add(arg, "");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and rethrown, so a failure such as an unreadable @file still
                // aborts construction.
                Logger.LogError(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Logs a hint naming the missing option and returns false. An option that is present with
        /// an empty value still passes.
        /// </summary>
        public bool CheckCommandLineArgument(string parameterName)
        {
            if (!IsNamedParameter(parameterName))
            {
                Logger.LogInformation($"{parameterName} not specified in command line arguments. Specify {parameterName} followed by the desired value.");
                return false;
            }
            return true;
        }

        public bool IsNamedParameter(string name)
        {
            return _parameters.ContainsKey(name);
        }

        public string GetNamedParameter(string name)
        {
            if (_parameters.ContainsKey(name))
            {
                return _parameters[name];
            }
            return string.Empty;
        }

        public bool TryGetNamedParameter(string name, out string value)
        {
            if (_parameters.ContainsKey(name))
            {
                value = _parameters[name];
                return true;
            }
            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Missing names and values that int.TryParse rejects both give defaultValue, such as ""
        /// from a bare flag or "12abc".
        /// </summary>
        public int GetNamedParameterAsInt(string name, int defaultValue)
        {
            if (_parameters.ContainsKey(name))
            {
                if (int.TryParse(_parameters[name], out var intValue))
                {
                    return intValue;
                }
                return defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "true", "yes" or an empty flag value return
        /// defaultValue rather than a parsed answer.
        /// </summary>
        public bool GetNamedParameterAsBool(string name, bool defaultValue)
        {
            if (TryGetNamedParameter(name, out var value))
            {
                switch (value)
                {
                    case "1":
                    case "True":
                    case "Yes":
                        return true;
                    case "0":
                    case "False":
                    case "No":
                        return false;
                }
            }
            return defaultValue;
        }
    }
}
