/*
 * Runs a line-based configuration script in which each line is parsed by a CfgObject and its
 * result stored under that object's name in a shared name-to-object table. Methods marked with
 * ScriptMethodAttribute are found by reflection when an instance is built and become script
 * functions, alongside methods of stored objects called as "name.Method". A script is loaded into
 * a list and walked by an index that RunOne advances before each line runs. This lets Goto and
 * Loop redirect the next line by overwriting that index. ExecuteConfiguration reorders lines by
 * their SeqNo before running them, while Eval runs text directly without touching the list or
 * index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Reflection;

namespace TelsaLio.ScriptEngine
{
    /// <summary>
    /// Inherits Update from Trace and uses it for all logging; derived types add script functions
    /// by declaring more attributed methods with the ScriptMethodDelegate signature.
    /// </summary>
    public abstract class CfgEnv : Trace
    {
        // Concurrent, because a delayed object stores itself from another thread while later
        // lines run.
        ConcurrentDictionary<string, object> objects = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Built-in and registered script functions by name; filled during construction and by
        /// RegisterFunction, and only read while lines run.
        /// </summary>
        Dictionary<string, ScriptMethodDelegate> functions = new Dictionary<string, ScriptMethodDelegate>();

        /// <summary>
        /// Percentage of the loaded lines already started. For example, with 20 lines and
        /// nextScriptLine at 5 it returns 5*100/20 = 25; before the first line, where the index is
        /// -1, or with no lines it returns 0.
        /// </summary>
        public float Progress
        {
            get
            {
                if (nextScriptLine > 0 && allScripts.Count > 0)
                {
                    return ((float)(nextScriptLine*100)) / allScripts.Count;
                }
                else
                {
                    return 0.0f;
                }
            }
        }

        /// <summary>
        /// GetType gives the runtime type, so attributed methods declared in derived types are
        /// found as well, including non-public ones.
        /// </summary>
        public CfgEnv()
        {
            var methods = this.GetType().GetRuntimeMethods();
            foreach (var method in methods)
            {
                var attrs = Attribute.GetCustomAttributes(method);

                foreach (var attr in attrs)
                {
                    // Matches the exact attribute type only, so an attribute class derived from
                    // ScriptMethodAttribute is not recognized.
                    if (attr.GetType() == typeof(ScriptMethodAttribute))
                    {
                        // Each method is bound to this instance under its plain method name, and a
                        // later method with the same name replaces an earlier one.
                        // RegisterFunction is virtual, so an override in a derived type runs here
                        // before that type's own constructor body.
                        RegisterFunction(method.Name, (ScriptMethodDelegate)Delegate.CreateDelegate(typeof(ScriptMethodDelegate), this, method));
                    }
                }
            }
        }

        /// <summary>
        /// Blocks a thread-pool thread for parameter[0] milliseconds, parsed as an integer; for
        /// example, "500" waits half a second. It returns a text naming the delay.
        /// </summary>
        [ScriptMethod]
        protected Task<string> Delay(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                Update(TraceLevel.TRACE, "+ Delay - " + parameter[0]);

                Thread.Sleep(int.Parse(parameter[0], System.Globalization.NumberStyles.Integer));

                Update(TraceLevel.TRACE, "- Delay - " + parameter[0]);

                return "Delay(" + parameter[0] + ")";
            });
        }

        /// <summary>
        /// Besides stopping the run, Clear also empties every stored object, so names set by
        /// earlier lines are gone after Exit.
        /// </summary>
        [ScriptMethod]
        protected Task<string> Exit(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                Update(TraceLevel.TRACE, "+ Exit - " + parameter?.FirstOrDefault());

                // Clearing empties the script list; the line index is set to its end, so Run's
                // loop condition fails and execution stops after this line.
                Clear();
                nextScriptLine = 0;

                Update(TraceLevel.TRACE, "- Exit - " + parameter?.FirstOrDefault());

                if(parameter != null && parameter.Length > 0 && parameter[0] != null)
                    return "Exit - " + parameter[0];
                else
                    return "Exit";
            });
        }

        /// <summary>
        /// Jumps when parameter[1] is "TRUE" in any case, and is usually fed the result of a
        /// comparison function. The target is searched first as a SeqNo and then as a Label. The
        /// index found is a position in the loaded list, so after ExecuteConfiguration it is a
        /// position in the sorted order.
        /// </summary>
        [ScriptMethod]
        protected Task<string> Goto(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                Update(TraceLevel.TRACE, "+ Goto - " + parameter[0]);

                if (parameter.Length < 2) throw new Exception("Goto need two parameters");

                // parameter[0] is inserted into the pattern as it is, so regex characters in it
                // keep their regex meaning.
                Regex target_regex = new Regex("SeqNo\\s*:\\s*{\\s*" + parameter[0] + "\\s*}");
                int index = allScripts.FindIndex((x) => target_regex.IsMatch(x));
                if (index == -1)
                {
                    target_regex = new Regex("Label\\s*:\\s*{\\s*" + parameter[0] + "\\s*}");
                    index = allScripts.FindIndex((x) => target_regex.IsMatch(x));
                }

                if (index >= 0)
                {
                    // Setting the index works because RunOne has already advanced past this line;
                    // the next RunOne then executes the target line itself.
                    if (string.Compare(parameter[1], "TRUE", true) == 0)
                    {
                        nextScriptLine = index;

                        Update(TraceLevel.TRACE, "- Goto line - " + index);

                        return "Goto line - " + parameter[0];
                    }
                    else
                    {
                        return "Condition not fulfilled.";
                    }
                }

                throw new InvalidOperationException("SeqNo - " + parameter[0] + " cannot reach!");
            });
        }

        /// <summary>
        /// Jumps back to a SeqNo or Label target a limited number of times, taking the count from
        /// the "data" option on its first pass.
        /// </summary>
        [ScriptMethod]
        protected Task<string> Loop(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                if (parameter.Length < 1) return "Loop need 1 parameters - for Label or Seq";

                Regex target_regex = new Regex("SeqNo\\s*:\\s*{\\s*" + parameter[0] + "\\s*}");
                int index = allScripts.FindIndex((x) => target_regex.IsMatch(x));
                if (index == -1)
                {
                    target_regex = new Regex("Label\\s*:\\s*{\\s*" + parameter[0] + "\\s*}");
                    index = allScripts.FindIndex((x) => target_regex.IsMatch(x));
                }

                if (index >= 0)
                {
                    // The counter key uses the index of the line after this Loop line, so each
                    // Loop line keeps its own counter.
                    string loop_counter_name = "_env_loopCounter_" + nextScriptLine.ToString();
                    // The "data" option is parsed on every pass, but only the first pass stores
                    // it; later passes read the stored remainder instead.
                    int loopCounter = int.Parse(options["data"], System.Globalization.NumberStyles.Integer);
                    if (objects.ContainsKey(loop_counter_name))
                    {
                        loopCounter = (dynamic)objects[loop_counter_name];
                    }
                    else
                    {
                        objects[loop_counter_name] = loopCounter;
                    }

                    // With data "2", the first pass jumps and stores 1, the second jumps and
                    // stores 0, and the third removes the counter and falls through. The lines
                    // between target and Loop therefore run three times in all. The same text is
                    // returned whether or not the jump happens.
                    if(loopCounter > 0)
                    {
                        nextScriptLine = index;
                        objects[loop_counter_name] = loopCounter - 1;
                    }
                    else
                    {
                        objects.TryRemove(loop_counter_name, out _);
                    }

                    return "Goto line - " + parameter[0];
                }

                throw new InvalidOperationException("SeqNo - " + parameter[0] + " cannot reach!");
            });
        }

        /// <summary>
        /// This comparison and the three after it compare as text, ignoring case, not as numbers:
        /// LargeThan("10", "9") gives "FALSE" because '1' sorts before '9'. Each returns "TRUE" or
        /// "FALSE" for use as a condition.
        /// </summary>
        [ScriptMethod]
        protected Task<string> LargeThan(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                return string.Compare(parameter[0], parameter[1], true) > 0 ? "TRUE" : "FALSE";
            });
        }

        [ScriptMethod]
        protected Task<string> LessThan(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                return string.Compare(parameter[0], parameter[1], true) < 0 ? "TRUE" : "FALSE";
            });
        }

        [ScriptMethod]
        protected Task<string> EqualTo(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                return string.Compare(parameter[0], parameter[1], true) == 0 ? "TRUE" : "FALSE";
            });
        }

        [ScriptMethod]
        protected Task<string> NotEqual(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                return string.Compare(parameter[0], parameter[1], true) != 0 ? "TRUE" : "FALSE";
            });
        }

        /// <summary>
        /// When parameter[0] is "TRUE", it throws ScriptEngineIgnoreException. ExecuteLine catches
        /// that and stores the message, or the default text, under the line's name instead of the
        /// line's object; otherwise it returns an empty string.
        /// </summary>
        [ScriptMethod]
        protected Task<string> Ignore(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                if (string.Compare(parameter[0], "TRUE", true) == 0)
                {
                    string msg = "";
                    if (parameter.Length > 1 && string.IsNullOrEmpty(parameter[1]) == false)
                    {
                        msg = parameter[1];
                    }
                    else
                    {
                        msg = "Ignore this line.";
                    }

                    Update(TraceLevel.TRACE, msg);

                    throw new ScriptEngineIgnoreException(msg);
                }
                else
                {
                    return "";
                }
            });
        }

        /// <summary>
        /// When parameter[0] is "TRUE", it throws a plain Exception that ExecuteLine does not
        /// catch, so it reaches the caller of Run or Eval and stops execution there. The message is
        /// empty when no second parameter is given.
        /// </summary>
        [ScriptMethod]
        protected Task<string> Error(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                if (string.Compare(parameter[0], "TRUE", true) == 0)
                {
                    string msg = "";
                    if (parameter.Length > 1 && string.IsNullOrEmpty(parameter[1]) == false)
                    {
                        msg = parameter[1];
                    }
                    else
                    {
                        msg = "";
                    }

                    Update(TraceLevel.ERROR, msg);

                    throw new Exception(msg);
                }
                else
                {
                    return "";
                }
            });
        }

        /// <summary>
        /// Works the other way round from Ignore: any value other than "TRUE", including "FALSE",
        /// throws the ignore exception, and only "TRUE" lets the line complete normally.
        /// </summary>
        [ScriptMethod]
        protected Task<string> Continue(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                if (string.Compare(parameter[0], "TRUE", true) != 0)
                {
                    string msg = "";
                    if (parameter.Length > 1 && string.IsNullOrEmpty(parameter[1]) == false)
                    {
                        msg = parameter[1];
                    }
                    else
                    {
                        msg = "Ignore this line.";
                    }

                    Update(TraceLevel.TRACE, msg);

                    throw new ScriptEngineIgnoreException(msg);
                }
                else
                {
                    return "";
                }
            });
        }

        [ScriptMethod]
        protected Task<string> Hex2Ascii(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                // Trimming is on by default; with a second parameter it is on only when that
                // parameter is "TRUE".
                bool trim = (parameter.Length > 1 ? string.Compare(parameter[1], "TRUE", true) == 0 : true);
                return utils.HexToASCIIString(parameter[0], trim);
            });
        }

        [ScriptMethod]
        protected Task<string> Ascii2Hex(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                return utils.ASCIIStringToHex(parameter[0]);
            });
        }

        [ScriptMethod]
        protected Task<string> LoadFile(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Factory.StartNew(()=>
            {
                if (parameter[0].StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) || parameter[0].StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
                {
                    //download from url
                    var request = WebRequest.Create(parameter[0]);
                    if (parameter.Length > 1 && !string.IsNullOrWhiteSpace(parameter[1]))
                    {
                        //passing credentials in the form of username:password, which Basic sends
                        //readable, so only over https
                        if (request.RequestUri.Scheme != Uri.UriSchemeHttps)
                            throw new InvalidOperationException("Credentials are sent over https only - " + parameter[0]);
                        // parameter[1] is sent as written, expected as "user:password", UTF-8
                        // encoded and base64 encoded into a Basic header.
                        request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(parameter[1])));
                        request.PreAuthenticate = true;
                    }

                    using var response = request.GetResponse();
                    using var responseStream = response.GetResponseStream();

                    byte[] buffer = new byte[4096];
                    int readLength = 0;
                    string returnValue = "";

                    do
                    {
                        readLength = responseStream.Read(buffer, 0, buffer.Length);
                        // Shrinking the buffer to the count just read makes the hex text cover
                        // only the bytes received; a final read of 0 shrinks it to empty, appends
                        // nothing and ends the loop.
                        if (readLength < buffer.Length)
                        {
                            Array.Resize(ref buffer, readLength);
                        }

                        returnValue += utils.ByteArrayToHexString(buffer);

                    } while (readLength > 0);

                    return returnValue;
                }
                else if (parameter[0].StartsWith("file://", StringComparison.CurrentCultureIgnoreCase))
                {
                    var file = File.ReadAllBytes(parameter[0].Substring(7).Trim());

                    return utils.ByteArrayToHexString(file);
                }
                else
                {
                    var file = File.ReadAllBytes(parameter[0]);

                    return utils.ByteArrayToHexString(file);
                }
            });
        }

        /// <summary>
        /// parameter[0] is the target path and parameter[1] the content as hex; WriteAllBytes
        /// creates the file or overwrites an existing one.
        /// </summary>
        [ScriptMethod]
        protected Task<string> SaveToFile(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Factory.StartNew(() =>
            {
                byte[] file = utils.HexStringToByteArray(parameter[1]);
                File.WriteAllBytes(parameter[0], file);

                return "Save to File - " + parameter[0];
            });
        }

        [ScriptMethod]
        protected Task<string> TLVTag(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Factory.StartNew(() =>
            {
                // The value is hex text, so two characters make one byte; for example, "A0B1C2"
                // gives a length of 3, which utils.HexTLVLength encodes between the tag and the
                // value.
                int length = parameter[1].Length / 2;

                return parameter[0] + utils.HexTLVLength(length) + parameter[1];
            });
        }

        /// <summary>
        /// Stores the created service under parameter[0], so a later call such as "name.Operation"
        /// reaches it through ExecuteFunction.
        /// </summary>
        [ScriptMethod]
        protected Task<string> WebService(Dictionary<string, string> options, params string[] parameter)
        {
            return Task.Run(() =>
            {
                Update(TraceLevel.INFO, "Setup webservice to " + parameter[1]);

                var ws = TelsaLio.ScriptEngine.WebService.FromUri(parameter[1]);

                SetObject(parameter[0], ws);

                return "SUCCESS WebService - " + parameter[0] + " From: " + parameter[1];
            });
        }

        /// <summary>
        /// The loaded script lines in execution order; Add appends and only Clear empties the list.
        /// </summary>
        private List<string> allScripts = new List<string>();

        public delegate Task<string> ScriptMethodDelegate(Dictionary<string, string> options, params string[] parameter);

        /// <summary>
        /// Index of the next line to run; -1 means not started, and RunOne turns it into 0 on its
        /// first call.
        /// </summary>
        int nextScriptLine = -1;

        /// <summary>
        /// seq_regex accepts any mix of digits, dots and minus signs and decides which lines count
        /// as sequenced. seqp_regex and seqn_regex pick out plain positive values and values with a
        /// leading minus.
        /// </summary>
        Regex seq_regex = new Regex("SeqNo\\s*:\\s*{\\s*(?<value>[\\d\\.-]+)\\s*}");
        Regex seqp_regex = new Regex("SeqNo\\s*:\\s*{\\s*(?<value>[\\d\\.]+)\\s*}");
        Regex seqn_regex = new Regex("SeqNo\\s*:\\s*{\\s*-(?<value>[\\d\\.]+)\\s*}");
        Regex label_regex = new Regex("Label\\s*:\\s*{\\s*(?<value>\\w+)\\s*}");

        public virtual void Add(string line)
        {
            allScripts.Add(line);
        }

        public virtual void Add(IEnumerable<string> lines)
        {
            allScripts.AddRange(lines);
        }

        /// <summary>
        /// Resets the whole run: stored objects, loaded lines and the line index. Registered
        /// functions stay.
        /// </summary>
        public virtual void Clear()
        {
            objects.Clear();
            allScripts.Clear();
            nextScriptLine = -1;
        }

        /// <summary>
        /// Throws when nothing is loaded or when the index has passed the last line, rather than
        /// doing nothing.
        /// </summary>
        public virtual async Task RunOne()
        {
            if (allScripts.Count > 0)
            {
                if (nextScriptLine < 0)
                {
                    nextScriptLine = 0;
                }
                else if (nextScriptLine >= allScripts.Count)
                {
                    Update(TraceLevel.ERROR, "Scripts reach end!");
                    throw new InvalidOperationException("Scripts reach end!");
                }

                var line = allScripts[nextScriptLine];
                // The index advances before the line runs, so a Goto or Loop inside the line can
                // replace it and the change is not overwritten afterwards.
                nextScriptLine++;

                await ExecuteLine(line);
            }
            else
            {
                Update(TraceLevel.ERROR, "No script loaded!");
                throw new InvalidOperationException("No script loaded!");
            }
        }

        /// <summary>
        /// With no lines loaded, the check -1 &lt; 0 still passes and RunOne throws "No script
        /// loaded!". After Exit, 0 &lt; 0 ends the loop.
        /// </summary>
        public virtual async Task Run()
        {
            while (nextScriptLine < allScripts.Count)
            {
                await RunOne();
            }
        }

        /// <summary>
        /// Splits on ';' and newlines, skips blank pieces and runs each piece in order. The loaded
        /// list and line index are not used, so Goto and Loop change only the index used by Run.
        /// </summary>
        public virtual async Task Eval(string script)
        {
            var lines = script.Split(new char[] { ';', '\n' }).Where((x) => !string.IsNullOrWhiteSpace(x));
            foreach (var line in lines)
            {
                await ExecuteLine(line);
            }
        }

        /// <summary>
        /// Overload chosen when the value's static type is string, such as an ignore message, and
        /// traced at TRACE level.
        /// </summary>
        public virtual void SetObject(string name, string value)
        {
            Update(TraceLevel.TRACE, name + "<-" + value);
            objects[name] = value;
        }

        /// <summary>
        /// Overload for objects, such as a finished CfgObject, traced at MILESTONE level; an
        /// existing name is replaced.
        /// </summary>
        public virtual void SetObject(string name, object value)
        {
            Update(TraceLevel.MILESTONE, name + "<-" + value);
            objects[name] = value;
        }

        /// <summary>
        /// An exact name wins. Otherwise, for a dotted name, prefixes are tried from the shortest
        /// up: for "dev.resp.code" it tries "dev", then "dev.resp". The first stored prefix is
        /// indexed through dynamic with a key made from the remaining parts SubArray returns.
        /// </summary>
        public virtual string GetObject(string name)
        {
            if (objects.ContainsKey(name))
            {
                return objects[name].ToString();
            }
            else if (name.Contains('.'))
            {
                var nameParts = name.Split('.');
                for (int i = 1; i < nameParts.Length; i++)
                {
                    var objectParts = utils.SubArray(nameParts, 0, i);
                    var objectName = string.Join(".", objectParts);
                    if (objects.ContainsKey(objectName))
                    {
                        var methodParts = utils.SubArray(nameParts, i, -1);
                        var memberName = string.Join(".", methodParts);
                        return ((dynamic)objects[objectName])[memberName].ToString();
                    }
                }
            }

            Update(TraceLevel.FATAL, "Cannot find object - " + name);
            throw new KeyNotFoundException("Cannot find object - " + name);
        }

        /// <summary>
        /// Registered functions take priority over object methods. For "dev.Read", everything
        /// before the last dot, "dev", names the stored object and "Read" names the method.
        /// </summary>
        public virtual async Task<string> ExecuteFunction(string function, Dictionary<string, string> options, params string[] parameter)
        {
            if (functions.ContainsKey(function))
            {
                var retV = await functions[function].Invoke(options, parameter);
                Update(TraceLevel.INFO, function + " -> " + retV);
                return retV;
            }
            else if(function.Contains('.'))
            {
                var funcParts = function.Split('.');
                if(funcParts.Length > 1)
                {
                    var objectParts = utils.SubArray(funcParts, 0, funcParts.Length-1);
                    var objectName = string.Join(".", objectParts);

                    if (objects.ContainsKey(objectName))
                    {
                        string methodName = funcParts[funcParts.Length - 1];
                        object obj = objects[objectName];
                        var met = obj.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // A web service takes any operation name through its Invoke.
                        if (met != null || obj is WebService)
                        {
                            List<object> p = new List<object>();
                            p.Add(options);
                            p.Add(parameter);
                            
                            // A reflected method is called with two arguments, the options and the
                            // parameter array, and its result is awaited through dynamic, so it
                            // must return something awaitable. A web service result is used as
                            // returned.
                            object r = obj is WebService ws ? ws.Invoke(methodName, parameter) : await ((dynamic)met).Invoke(obj, p.ToArray());

                            string retV = string.Empty;
                            // Strings are passed through, and any other result becomes JSON text
                            // so that every function returns a string.
                            if (typeof(string).IsInstanceOfType(r))
                            {
                                retV = (string)r;
                            }
                            else
                            {
                                retV = Newtonsoft.Json.JsonConvert.SerializeObject(r);
                            }

                            Update(TraceLevel.INFO, function + " -> " + retV);

                            return retV;
                        }
                    }
                }
            }

            Update(TraceLevel.FATAL, "*unimplemented function-" + function + "*");
            throw new NotImplementedException("*unimplemented function-" + function + "*");
        }

        /// <summary>
        /// A duplicate name silently replaces the earlier function, and the method returns true in
        /// every case.
        /// </summary>
        protected virtual bool RegisterFunction(string functionName, ScriptMethodDelegate functionObject)
        {
            Update(TraceLevel.TRACE, "register function-" + functionName);
            functions[functionName] = functionObject;
            return true;
        }

        /// <summary>
        /// The argument is a whole script line. Any '#' starts a comment wherever it appears: "a =
        /// X() # note" runs "a = X() ", while a line that is only a comment is traced and not
        /// executed.
        /// </summary>
        public virtual async Task ExecuteLine(string label)
        {
            var lineToDisplay = label;
            if (label.Contains('#'))
            {
                label = label.Substring(0, label.IndexOf('#'));
                if(string.IsNullOrWhiteSpace(label))
                {
                    Update(TraceLevel.INFO, lineToDisplay);
                    return;
                }
            }

            var cfg = new CfgObject(label);
            // The environment is attached before Execute, so the parsed line can call functions
            // and read objects through this instance.
            cfg.env = this;

            try
            {
                // A delayed object is not awaited. Its result is stored only once it finishes, so
                // later lines may run before it exists; if it fails, the error is traced instead.
                if (cfg.isDelayObject)
                {
                    //for delay object, it won't wait until finished.
                    var exe = cfg.Execute().ContinueWith((x) =>
                    {
                        if (x.IsFaulted)
                            Update(TraceLevel.ERROR, cfg.name + " failed - " + x.Exception.GetBaseException().Message);
                        else
                            SetObject(cfg.name, cfg);
                    });
                }
                else
                {
                    await cfg.Execute();
                    SetObject(cfg.name, cfg);
                }
            }
            catch (ScriptEngineIgnoreException ex)
            {
                // The message is stored in place of the object, so later lines read the ignore
                // text under that name.
                SetObject(cfg.name, ex.Message);
            }
        }

        /// <summary>
        /// Splits the text, sorts it by SeqNo, appends it to any lines already loaded and runs from
        /// the current index. Repeated identical sequenced lines are kept only once, while
        /// unsequenced lines keep every copy in their original order.
        /// </summary>
        public virtual async Task ExecuteConfiguration(string scripts)
        {
            var all = scripts.Split(new char[] { '\n', ';' }).Where((x) => !string.IsNullOrWhiteSpace(x));
            var sp = all.Where((x) => seqp_regex.IsMatch(x)).Distinct();
            var sn = all.Where((x) => seqn_regex.IsMatch(x)).Distinct();
            var o = all.Where((x) => !seq_regex.IsMatch(x));
            // The sort compares the numeric value. For example, "9" comes before "10" and "1.5"
            // comes before "2".
            var spe = sp.OrderBy((x) => double.Parse(seqp_regex.Match(x).Groups["value"].ToString(), System.Globalization.CultureInfo.InvariantCulture));
            // Negative lines sort by the number after the minus sign, so -1 runs before -2.
            var sne = sn.OrderBy((x) => double.Parse(seqn_regex.Match(x).Groups["value"].ToString(), System.Globalization.CultureInfo.InvariantCulture));

            // For example, lines numbered 2, -1, none, -2 and 1 run as -1, -2, the unnumbered
            // line, 1, 2. OrderBy is stable, so equal numbers keep their input order.
            var rne = sne.Concat(o).Concat(spe);
            Add(rne);

            await Run();
        }

        /// <summary>
        /// Each stored entry appears on its own line in KeyValuePair form, "[name, value]", with
        /// the value's ToString text.
        /// </summary>
        public virtual string Dump()
        {
            return string.Join("\n", objects);
        }

    }
}
