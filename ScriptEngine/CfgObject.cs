/*
 * Parses one configuration line into a name plus string properties, and later resolves those
 * properties against a shared CfgEnv. The constructor stores either name:{value} pairs or the
 * whole body as "data". env must be assigned before Execute runs. Execute rewrites each property
 * in place: it fills in $name references, joins "a + b" operands and replaces $f(args) calls with
 * results from env.ExecuteFunction. When data is not blank, it then adds each tag that
 * TLV.parseTLVData reads from it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TelsaLio.ScriptEngine
{
    public class CfgObject
    {
        public string name; //Descriptor

        //Parameter Set
        Dictionary<string, string> properties = new Dictionary<string, string>();
        /// <summary>
        /// Matches name:{value} pairs, where a value cannot contain '}'; "a:{1}b:{x y}" yields
        /// a="1" and b="x y".
        /// </summary>
        Regex property_instruction_regex = new Regex(@"(?<name>\w+):{(?<value>[^}]*)}");

        //Delay Object
        //Register an object, but execute later.
        //Tag Name: <-
        private bool _isDelayObject = false;
        /// <summary>
        /// The constructor sets this only for a line that uses "&lt;-" and has no "=" sign.
        /// </summary>
        public bool isDelayObject { get { return _isDelayObject;  } protected set { _isDelayObject = value; } }
        public bool executed = false;

        private CfgEnv _environment;
        public CfgEnv env
        {
            get
            {
                return _environment;
            }
            set
            {
                _environment = value;
            }
        }

        //if the string contains "$tagname" -> find the asset -> replace the string

        Regex reference_property = new Regex(@"\$\b(?<name>[\w|\.]+)\b\s*((?=[^\(\s\w\.])|$)");
        /// <summary>
        /// Matches $name(args) when the argument list holds no brackets or braces; Execute later
        /// splits the args on commas.
        /// </summary>
        Regex reference_function = new Regex(@"\$\b(?<name>[\w|\.]+)\b\s*\((?<values>[^\(\)\{\}]*)\)");

        //if the string contains "+"
        Regex plus_regex = new Regex(@"(?<left>\w+)\s*\+\s*(?<right>\w+)");

        /// <summary>
        /// Reads a property directly, so a missing tag throws KeyNotFoundException, unlike
        /// GetObject, which falls back to env.
        /// </summary>
        public string this[string tagName]
        {
            get
            {
                return properties[tagName];
            }
        }

        public override string ToString()
        {
            if (properties.ContainsKey("data"))
            {
                return properties["data"];
            }
            else
            {
                return "";
            }
        }

        public CfgObject(string initString)
        {
            string[] x;
            // Any "=" takes priority, so "a = x <- y" splits at the "=", giving name "a" and body
            // "x <- y".
            if (!initString.Contains("=") && initString.Contains("<-"))
            {
                x = initString.Split(new string[] { "<-" }, StringSplitOptions.RemoveEmptyEntries);
                this.isDelayObject = true;
            }
            else
            {
                x = initString.Split(new char[] { '=' }, 2);
            }

            this.name = x[0].Trim();
            if (x.Length > 1)
            {
                string s = x[1].Trim();
                if (property_instruction_regex.IsMatch(s))
                {
                    foreach (Match m in property_instruction_regex.Matches(s))
                    {
                        string name = m.Groups["name"].Value;
                        string value = m.Groups["value"].Value;
                        properties[name] = value;
                    }
                }
                else
                {
                    properties["data"] = s;
                }
            }
            else if (x.Length == 1)
            {
                // With no separator, the whole line is the body and the name becomes "NONAME". For
                // "<- z:{3}", the empty part before "<-" is dropped, so the same happens.
                this.name = "NONAME";
                string s = x[0].Trim();
                foreach (Match m in property_instruction_regex.Matches(s))
                {
                    string name = m.Groups["name"].Value;
                    string value = m.Groups["value"].Value;
                    properties[name] = value;
                }
            }
        }

        public async Task Execute()
        {
            if(env == null)
            {
                throw new InvalidOperationException("configuration environment is not setup.");
            }

            // Keys are copied first because writing a value back while enumerating the live key
            // collection would throw.
            foreach (string key in properties.Keys.ToArray())
            {
                string value = properties[key];
                if (value.Contains('$'))
                {
                    // Replaces each $name that ends the text or is followed by a character other
                    // than '(', whitespace, a word character or a dot; with a="5", "$a" becomes
                    // "5".
                    foreach (Match m in reference_property.Matches(value))
                    {
                        string v = this.GetObject(m.Groups["name"].ToString());
                        value = value.Replace(m.ToString(), v);
                    }
                }
                // Each round applies one "+" join or one pass of function calls. The loop stops
                // once neither pattern matches, leaving any stray '$' or '+' in place; "ab + cd"
                // becomes "abcd".
                while (value.Contains('+') || value.Contains('$'))
                {
                    if ( value.Contains('+') && plus_regex.IsMatch(value) )//if addition
                    {
                        Match m = plus_regex.Match(value);
                        string v = m.Groups["left"].ToString() + m.Groups["right"].ToString();
                        value = value.Replace(m.ToString(), v);
                    }
                    else if (value.Contains('$') && reference_function.IsMatch(value))
                    {
                        MatchCollection mc = reference_function.Matches(value);
                        foreach(Match fm in mc)
                        {
                            string[] parameters = fm.Groups["values"].ToString().Split(',').Select(x => x.Trim()).ToArray();
                            // The function receives this object's whole property set and the
                            // trimmed arguments, so "$f(1, 2)" passes ["1","2"].
                            string returning = await env.ExecuteFunction(fm.Groups["name"].ToString(), this.properties, parameters);
                            value = value.Replace(fm.ToString(), returning);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                properties[key] = value;
            }
            if (!string.IsNullOrWhiteSpace(ToString()))
            {
                try
                {
                    // Any exception from parsing is swallowed, keeping the entries written before
                    // it.
                    foreach(TLV match in TLV.parseTLVData(this.ToString()))
                    {
                        this.properties[match.Tag] = match.Value;
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Takes the same arguments Execute passes to env.ExecuteFunction. parameter[0] is the
        /// start index and an optional parameter[1] the length, both read with int.Parse. With data
        /// "ABCDEF", ("2","3") returns "CDE" and ("4") returns "EF".
        /// </summary>
        protected Task<String> Substring(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() => {
                int startIndex = int.Parse(parameter[0]);
                if(parameter.Length > 1 && parameter[1] != null)
                {
                    int length = int.Parse(parameter[1]);
                    return this.ToString().Substring(startIndex, length);
                }
                else
                {
                    return this.ToString().Substring(startIndex);
                }
            });
        }

        protected string GetObject(string objName)
        {
            if(properties.ContainsKey(objName))
            {
                return properties[objName];
            }
            return _environment.GetObject(objName);
        }
    }
}
