/*
 * Turns textual conditions into compiled C# methods and keeps their boolean results in each
 * member's ExpandoObject, where WPF bindings read them. AddConditionString gathers the raw texts
 * into XmlConditionStrings. Compile translates each text with ConditionString2Expression, wraps it
 * in a Condition_…_Func method of a generated ConditionClass, and builds that class in memory with
 * Roslyn. Instantiate gives a member its own instance of the class. GetConditionBinding registers
 * the member and seeds a true entry per condition, and UpdateConditions or UpdateSingleCondition
 * run the methods by reflection and write the results back. The calls therefore have to come in
 * that order: AddConditionString, Compile, Instantiate, GetConditionBinding, then the updates.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Landezo.Models;
using Landezo.Utils;
using Landezo.ViewModel;

namespace Landezo.Configuration
{
    
    ///operators: &&, ||, !, ==, !=, <, <=, >, >=
    ///precedence: Logical AND has a higher precedence than Logical OR
    ///AND (&&) and OR (||) associativity is left to right
    ///Use parenthesis to change order

    #region _IgnoreConditionItems

    internal class ConditionHelper : ViewModelBase
    {
        #region Data 

        /// <summary>
        /// Any token found in this list makes ConditionString2Expression drop the whole condition,
        /// so Compile emits no method for it and its bound value keeps the default true set by
        /// GetConditionBinding.
        /// </summary>
        private static readonly List<string> _IgnoreConditionItems = new List<string> 
                {   
                    "gl_bIsGrantedAccess",
                    "gg_bMemberExists",
                    "tggCalSelect.u8CalMethod",
                    "gg_bMaintCbVisible",
                    "gg_bMaintCbIonExchangerRenewVisible", 
                    "gg_bMaintCbVisible", 
                    "gl_bUniIsServiceModeProtos", 
                    "gl_bUniIsConnected", 
                    "gl_bUniIsSync", 
                    "gl_bUniStepTimeCondition",
                    "gl_bUniStepLineRepeatCondition",
                    "gl_bUniStepMonCondition",
                    "tDayEvent.u8ProgNo",
                    "tDayEvent.u8Mode",
                    "MN_PAR",
                    "MN_CAL",
                    "MN_MAINT",
                    "MN_DIAG",
                    "GL_PERM_ADMIN",
                    "gg_bCalFirstJustVisible",
                    "tggCalSelect.u8CalProdMode",
                    "CN_NODE_OF_CALCULUS_1",
                    "CN_NODE_OF_CALCULUS_2",
                    "gl_bUniIsSensorDecommissioned",
                };
        
        /// <summary>
        /// Records which member InstanceIds GetConditionBinding has registered; the stored
        /// ConditionHelper objects carry no data, and both update methods do nothing for a member
        /// missing here.
        /// </summary>
        private static readonly Dictionary<int, ConditionHelper> ConditionHelperInstances = new Dictionary<int, ConditionHelper>();

        /// <summary>
        /// Condition text keyed by "Condition_" plus the item key; the same key becomes the
        /// generated method name prefix, so Compile emits Condition_&lt;key&gt;_Func and the update
        /// methods find it by appending "_Func" to the binding path.
        /// </summary>
        public static Dictionary<string, string> XmlConditionStrings = new Dictionary<string, string>();

        /// <summary>
        /// Shared by all members: accumulates the generated source in Code and, after a successful
        /// build, holds the loaded assembly in CompilerResults.
        /// </summary>
        private static readonly ConditionHolder ConditionHolder = new ConditionHolder();

        #region Code Compile Template

        /// <summary>
        /// Start of the generated source. The using aliases let casts built from parameter type
        /// names such as U8 or FLOAT compile, and deriving from ConditionBasics makes Config and
        /// any name accepted through classInfo resolvable; the class sits in no namespace, which is
        /// why Instantiate can create it by its bare name.
        /// </summary>
        private static readonly string _srcCodeClass_Pre = @"

using Landezo.Configuration;
using Landezo.Utils;
using U8 = System.Byte; using U16 = System.UInt16; using DUR16 = System.UInt16; using U32 = System.UInt32; using UINT = System.UInt32;
using DUR32 = System.UInt32; using I16 = System.Int16; using I32 = System.Int32; using INT = System.Int32; using FLOAT = System.Single; using BOOL = System.Boolean;

    public class ConditionClass : ConditionBasics
    {              
        // Condition Functions
";


        /// <summary>
        /// Closes the class opened by _srcCodeClass_Pre; Compile appends it after the last
        /// condition method.
        /// </summary>
        private static readonly string _srcCodeClass_Post = @"
        
        // End Condition Functions
    }
";

        /// <summary>
        /// Format template for one method: {0} is the condition key, {1} the translated expression
        /// and {2} the raw text placed in a line comment; braces are doubled because string.Format
        /// treats single braces as placeholders.
        /// </summary>
        private static readonly string _srcCodeConditionFunc = @"

        public bool {0}_Func() 
        {{   
            // {2}
            if ({1})
                return true;
            return false;
        }}
        ";

        #endregion Code Compile Template

        #region Compiler Parameter 

        /// <summary>
        /// Its ReferencedAssemblies collection holds the reference file paths that Compile collects
        /// once and passes to Roslyn.
        /// </summary>
        private static readonly CompilerParameters compParms = new CompilerParameters
                                                                   {
                                                                       GenerateExecutable = false,
                                                                       GenerateInMemory = true,
                                                                       IncludeDebugInformation = false
                                                                   };

        /// <summary>
        /// Operator and punctuation tokens: ConditionString2Expression pads each with spaces so
        /// that splitting on blanks isolates them, and it copies any token found here unchanged
        /// into the C# expression.
        /// </summary>
        private static readonly string[] LITERALS = new string[]
        {
              "==", "!=", ">=", "<=", "<", ">", "!", "&gt;=", "&lt;=", "||", "&&", "&gt;", "&lt;", "(", ")", ","
        };

        /// <summary>
        /// Two-character operators that the single-character padding pulls apart, squeezed back
        /// together: "&lt;=" padded to " &lt;= " becomes "  &lt; = " once "&lt;" is padded, and
        /// this list restores "&lt;=".
        /// </summary>
        private static readonly string[] LITERALS2 = new string[]
        {
              "< =", "> =", "| |", "( )", "! =",
        };


        /// <summary>
        /// Public members of ConditionBasics are looked up by name on this type, so a token naming
        /// one is emitted as is and binds to the inherited member in the generated class.
        /// </summary>
        private static readonly Type classInfo = typeof(ConditionBasics);

        #endregion Compiler Parameter 

        #endregion Data 

        #region Methods

        /// <summary>
        /// collect the condition within all device parameters into function to call at runtime
        /// </summary>
        public static void AddConditionFunction(string conditionFunctionName, string conditionString, string conditionExpression)
        {
            // Appends to whatever ConditionHolder.Code holds, so the result is a valid class only
            // between Compile resetting Code to the prefix and Compile appending the suffix.
            string code = string.Format(_srcCodeConditionFunc, conditionFunctionName, conditionExpression, conditionString);
            ConditionHolder.Code += code;
        }

        /// <summary>
        /// create class with stored condition functions
        /// </summary>
        public static void Compile(string classPath)
        {
            
            // References are gathered only on the first call and reused by later compiles; dynamic
            // assemblies have no file to reference, and any assembly whose Location cannot be read
            // is passed over by the empty catch.
            if (compParms.ReferencedAssemblies.Count == 0)
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    try
                    {
                        if (assemblies[i].IsDynamic)
                            continue;
                        compParms.ReferencedAssemblies.Add(assemblies[i].Location);
                    }
                    catch
                    {
                    }
                }
                compParms.ReferencedAssemblies.Add(Assembly.GetEntryAssembly().Location);
            }

            try
            {
                var codeFile = Path.GetTempPath() + "ConditionClass.cs";

                Trace.TraceInformation("Generate Conditions: " + codeFile);

                // Resets the shared source to the class prefix, so each Compile call rebuilds the
                // whole class from XmlConditionStrings instead of extending an earlier build.
                ConditionHolder.Code = _srcCodeClass_Pre;

                foreach (var name in XmlConditionStrings.Keys)
                {
                    var conditionString = XmlConditionStrings[name];
                    // A null expression means this key gets no method at all; with a debugger
                    // attached the raw text goes into the method's comment, otherwise {2} is left
                    // empty.
                    var expression = ConditionString2Expression(conditionString, DeviceModel.Instance.DeviceParameters.DeviceCodes);
                    if (expression != null)
                        AddConditionFunction(name, Debugger.IsAttached ? conditionString : "", expression);
                }

                ConditionHolder.Code += _srcCodeClass_Post;

                // Under a debugger the full generated source is written to ConditionClass.cs in
                // the temp folder, replacing any earlier copy because the writer does not append.
                if (Debugger.IsAttached) { 
                var sw = new StreamWriter(codeFile, false);
                    sw.Write(ConditionHolder.Code);
                    sw.Close();
                }

                Trace.TraceInformation("Compile Conditions.");
                // CodeDom cannot compile on .NET: Roslyn compiles the same source against the same
                // references. A failed build leaves CompilerResults unset, so every condition stays true.
                var stream = new MemoryStream();
                // Parses the accumulated source into one syntax tree and emits a DLL into the
                // memory stream, turning each collected path into a metadata reference; compile
                // errors come back as diagnostics, while a reference file that cannot be read
                // throws into the catch below.
                var emitted = CSharpCompilation.Create("ConditionClass", new[] { CSharpSyntaxTree.ParseText(ConditionHolder.Code) },
                    compParms.ReferencedAssemblies.Cast<string>().Select(r => MetadataReference.CreateFromFile(r)),
                    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(stream);
                // Only error-severity diagnostics are logged; warnings are not.
                foreach (var diagnostic in emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
                    Trace.TraceError(diagnostic.ToString());
                // The emitted bytes are loaded as a new assembly and wrapped in a CompilerResults,
                // so Instantiate can reach it through CompiledAssembly.
                if (emitted.Success)
                    ConditionHolder.CompilerResults = new CompilerResults(null) { CompiledAssembly = Assembly.Load(stream.ToArray()) };

                Trace.TraceInformation("Compile Conditions ready.");

            }
            catch (Exception ex)
            {
                // An exception here, for example from writing the temp file or opening a
                // reference, stops the build before CompilerResults is assigned.
                Trace.TraceError(ex.ToString());
                Dbg.DebugHold(ex);
            }

        }

        /// <summary>
        /// create instance for class with condition functions
        /// </summary>
        public static void Instantiate(Member config)
        {
            // Without a successful build the member's ConditionsInstance is left as it was, and
            // the update methods skip a member whose instance is null.
            if (ConditionHolder.CompilerResults != null)
               config.ConditionsInstance = ConditionHolder.CompilerResults.CompiledAssembly.CreateInstance("ConditionClass");
        }

        /// <summary>
        /// updates a single condition entry stored within the expandoObject from the class instance method path_Func()
        /// </summary>
        public static void UpdateSingleCondition(Member config, string path)
        {
            if (config == null)
                return;

            // Returns quietly unless GetConditionBinding has already registered this member's
            // InstanceId.
            if (!ConditionHelperInstances.ContainsKey(config.InstanceId))
                return;

            var thisInstance = ConditionHelperInstances[config.InstanceId];
            if (thisInstance == null)
                return;

            if (config.ConditionsInstance != null)
            {
                // The generated object shares state with the member: its Config is set to the
                // member on first use, and empty Conditions become the member's own ExpandoObject,
                // so the results written here are exactly what the bindings read.
                var condObj = config.ConditionsInstance as ConditionBasics;
                dynamic conditionHolderDict = condObj.Conditions;
                if (condObj.Config == null)
                    condObj.Config = config;

                if (conditionHolderDict == null) 
                    condObj.Conditions = config.Conditions;
                
                // The method is found by name, so a path Condition_X resolves to the
                // Condition_X_Func that Compile generated; GetMethod with only a name finds public
                // methods, which is how the template declares them.
                var method = config.ConditionsInstance.GetType().GetMethod(path + "_Func");

                if (method != null)
                {
                    // The result is stored under the same path, and ExpandoObject raises
                    // PropertyChanged for it, so a WPF binding on that path refreshes; an
                    // exception thrown by the condition is logged and the old value stays.
                    try
                    {
                        ((IDictionary<string, object>)condObj.Conditions)[path] = method.Invoke(config.ConditionsInstance,null);
                        }
                    catch (Exception ex) { Trace.TraceError(ex.Message); }
                }
                else
                {
                    // A condition dropped during translation has no method, so this only logs and
                    // the stored value stays true from GetConditionBinding.
                    Trace.TraceError("condition function missing " + path); }
            }
        }

        /// <summary>
        /// freshes all the conditions of expandoObject by invoking the condition class method with  Condition_ObjectId_Func()
        /// </summary>
        public static void UpdateConditions(Member config, ParameterSet paramSet)
        {
            Trace.TraceInformation(".");

            if (config == null) return;

            if (!ConditionHelperInstances.ContainsKey(config.InstanceId))
                return;

            var thisInstance = ConditionHelperInstances[config.InstanceId];
            if (thisInstance == null) return;


            // Same registration and sharing rules as UpdateSingleCondition; here every key already
            // present in the member's Conditions is recomputed.
            if (config.ConditionsInstance != null)
            {
                var condObj = config.ConditionsInstance as ConditionBasics;
                dynamic conditionHolderDict = condObj.Conditions;
                if (condObj.Config == null)
                    condObj.Config = config;

                if (conditionHolderDict == null) condObj.Conditions = config.Conditions;
                
                // The keys are copied to an array first, so the loop walks a fixed snapshot while
                // it writes values into the same dictionary.
                string[] paths = new string[((IDictionary<string, object>)condObj.Conditions).Keys.Count];
                ((IDictionary<string, object>)condObj.Conditions).Keys.CopyTo(paths, 0);

                foreach (string path in paths)
                {
                    var method = config.ConditionsInstance.GetType().GetMethod(path + "_Func");

                    if (method != null)
                    {
                        try
                        {
                            ((IDictionary<string, object>) 
                            condObj.Conditions)[path] = method.Invoke(config.ConditionsInstance, null);
                        }
                        catch (Exception ex) { Trace.TraceError(ex.Message); }
                    }
                    else
                    {
                        // Keys without a generated method are logged and keep their current value.
                        Trace.TraceError("condition function missing " + path);
                    }
                }
            }
        }

        /// <summary>
        /// convert expression in xml into valid c# code 
        /// </summary>
        public static string ConditionString2Expression(string conditionString, DeviceCodes codes)
        {
            // Builds the C# expression token by token; the first token that cannot be translated
            // makes the method return null for the whole condition.
            var builder = "";

            conditionString = conditionString.Replace("\r\n", "");
            // Padding every operator with spaces lets the source text omit blanks:
            // "P_A>=2||u16InstanceId==3" splits into P_A, >=, 2, ||, u16InstanceId, ==, 3.
            foreach (string literal in LITERALS)
            {
                conditionString = conditionString.Replace(literal, " " + literal + " ");
            }
            foreach (string literal in LITERALS2)
            {
                conditionString = conditionString.Replace(literal, literal.Replace(" ", ""));
            }


            // Empty entries from repeated blanks are discarded, so extra spacing in the text has
            // no effect.
            var splits = conditionString.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            // Each token is tried in a fixed order: ignore list, operators, ConditionBasics
            // members, GUI parameters, PMV parameters, aliases, device codes, &-tokens, numbers,
            // pu8Ram references, u16InstanceId; when a name fits several groups, the earliest one
            // wins.
            foreach (var part in splits)
            {
                // An ignored name discards the whole condition, not just the token.
                if (_IgnoreConditionItems.Contains(part))
                    return null;
                if (Array.IndexOf(LITERALS, part) >= 0)
                {
                    builder += " " + part + " ";
                    continue;
                }

                // GetMember returns an empty array when nothing matches, so the length test is
                // what decides.
                MemberInfo[] minfoArr = classInfo.GetMember(part);
                if (minfoArr != null && minfoArr.Length > 0)
                {
                    builder += " "+ part+" ";
                    continue;
                }

                if (DeviceModel.Instance.DeviceParameters.DeviceMenu.GuiParam.ContainsKey(part))
                {
                    var parameter = DeviceModel.Instance.DeviceParameters.DeviceMenu.GuiParam[part] as GuiParameter;

                    string type = parameter.Type;
                    string src = "";
                    // Enum-typed parameters are read as 64-bit unsigned values through
                    // PTypeConverter.ToUInt64; any other type name is used directly as a cast that
                    // the template's aliases resolve, e.g. type U16 for P_A gives (U16)
                    // Config.GetParameterSetValue("P_A").
                    if (type != null && type.StartsWith("Enum"))
                    {
                        src = "PTypeConverter.ToUInt64(Config.GetParameterSetValue(\"" + part + "\"))";
                    }
                    else
                    {
                        // A parameter without a declared type cannot be cast, so the whole
                        // condition is discarded like an unknown token.
                        if (type == null)
                        {
                            Trace.TraceError("Unknown Condition Item: " + part);
                            return null;
                        }
                        src = "(" + type +
                              ") Config.GetParameterSetValue(\"" + part + "\")";
                    }

                    builder += src;
                    continue;
                }

                if (DeviceModel.Instance.DeviceParameters.DeviceMenu.PmvParam.Contains(part))
                {
                    // A PMV parameter is emitted as its own name in quotes, a string literal, and
                    // no value is read for it.
                    builder += "\"" + part + "\"";
                    continue;
                }

                if (DeviceParameters._Aliases.Contains(part))
                {
                    // Alias names are always read and cast as 32-bit unsigned values.
                    var src = "(System.UInt32) Config.GetParameterSetValue(\"" + part + "\")";
                    builder += src;
                    continue;
                }

                if (codes.ContainsKey(part))
                {
                    // A device code name is replaced by its numeric value as eight-digit hex, e.g.
                    // 255 gives 0x000000FF, so the generated code holds constants rather than
                    // names.
                    builder += string.Format("0x{0:X8}",codes[part]);
                    continue;
                }

                // Tokens starting with & are symbolic flags: text containing False or Inactive
                // gives false, otherwise text containing True gives true, and anything else falls
                // back to false.
                if (part.StartsWith("&") && part != "&&")
                {
                    if (part.Contains("False") || part.Contains("Inactive"))
                    {
                        builder += "false";
                        continue;
                    }
                    if (part.Contains("True"))
                    {
                        builder += "true";
                        continue;
                    }
                    builder += "false";
                    continue;
                }

                int i=0;
                float f = 0;
                // Integer and floating-point numbers are copied verbatim into the expression.
                if (Int32.TryParse(part, out i) || Single.TryParse(part, out f))
                {
                    builder += " " + part + " ";
                    continue;
                }

                // A pu8Ram token becomes a Config.Get call with the text after "pu8Ram=", e.g.
                // pu8Ram=OBJ, as rewritten by AddConditionString for object id OBJ, gives
                // Config.Get("OBJ").
                if (part.StartsWith("pu8Ram"))
                {
                    builder += "Config.Get(\"" + part.Replace("pu8Ram=", "") + "\")";
                    continue;
                }


                if (part == "u16InstanceId")
                {
                    // u16InstanceId reads the member's own instance id when the condition runs.
                    builder += "Config.InstanceId";
                    continue;
                }

                // Any other token is logged and voids the whole condition.
                Trace.TraceError("Unknown Condition Item: " + part);
                return null;
            }
            
            // A text holding only blanks yields no tokens and becomes the constant true.
            if (String.IsNullOrEmpty(builder))
            {
                builder = "true";
            }

            // With P_A a U8 GUI parameter, the example above ends as ((U8)
            // Config.GetParameterSetValue("P_A") >= 2 || Config.InstanceId == 3), apart from
            // spacing.
            builder = "(" + builder + ")";
            return builder;
        }

        /// <summary>
        /// collect the condition strings
        /// </summary>
        public static void AddConditionString(string key, string ObjectId, string conditionString)
        {
            // Null or empty text registers nothing, so GetConditionBinding later logs the key as
            // missing and returns no binding.
            if (String.IsNullOrEmpty(conditionString))
                return;
            conditionString = conditionString.Replace("\r\n", "");

            // With an object id, every pu8Ram in the text becomes pu8Ram=<id>, which
            // ConditionString2Expression later turns into Config.Get("<id>").
            if (ObjectId != null && conditionString.Contains("pu8Ram"))
                conditionString = conditionString.Replace("pu8Ram", "pu8Ram=" + ObjectId);

            try
            {
                var key2 = "Condition_" + key;
                // The first text registered for a key wins; later texts for the same key are
                // ignored.
                if (!XmlConditionStrings.ContainsKey(key2))
                {
                    XmlConditionStrings.Add(key2, conditionString);
                }

            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }

        }

        /// <summary>
        /// creates binding to access condition property within expandoObject on conditionsInstance
        /// </summary>
        public static Binding GetConditionBinding(string key, Parameter parameter, Member config)
        {
            if (config == null)
                return null;

            // This is the only place members get registered, and both update methods require that
            // registration.
            if (!ConditionHelperInstances.ContainsKey(config.InstanceId))
            {
                ConditionHelperInstances.Add(config.InstanceId, new ConditionHelper());
            }

            var thisInstance = ConditionHelperInstances[config.InstanceId];

            if (thisInstance == null)
                return null;

            try
            {
                var key2 = "Condition_" + key;
                if (XmlConditionStrings.ContainsKey(key2))
                {
                    // Seeds the entry with true, so the condition reads as true until an update
                    // computes it; calling this again resets the entry to true.
                    AddProperty(config.Conditions, key2, true);

                    // The initializer replaces the path given to the constructor, so the binding
                    // reads the key2 property of the member's ExpandoObject.
                    Binding myBinding = new Binding("Value")
                                            {
                                                Source = config.Conditions,
                                                Path = new PropertyPath(key2),
                                            };

                    return myBinding;
                }

                // Keys never passed to AddConditionString, or passed with empty text, get no
                // binding.
                Trace.TraceError(key2 + " missing.");

            }
            catch (Exception e) { 
                Trace.TraceError(e.ToString());
            }
            return null;

        }

        private static void AddProperty(ExpandoObject expando, string propertyName, object propertyValue)
        {
            // Adds or overwrites through the dictionary view of the ExpandoObject, which raises
            // PropertyChanged for bound targets either way.
            var expandoDict = expando as IDictionary<String, object>;
            if (expandoDict.ContainsKey(propertyName))
                expandoDict[propertyName] = propertyValue;
            else
                expandoDict.Add(propertyName, propertyValue);
        }
        /// <summary>
        /// calling from xml member_converter.cs
        /// use of GetCondition Binding 
        /// </summary>
        public static bool EvalConditionWithUpdate(Member member, Binding isVisibleCondition)
        {
            // Recomputes the one condition named by the binding path, then reads it; when the
            // source is not a dictionary or lacks the key, the answer defaults to true.
            var condStr = isVisibleCondition.Source as IDictionary<String, object>;

            var path = isVisibleCondition.Path;
            if (member!=null)
                UpdateSingleCondition(member, path.Path);
            
            if (condStr != null && path.Path != null && condStr.ContainsKey(path.Path))
                return (bool)condStr[path.Path];
            return true;
        }

        /// <summary>
        /// calling from xml member_converter.cs
        /// </summary>
        public static bool EvalCondition(Binding isVisibleCondition)
        {
            // Reads the last stored result without running the condition method; a missing source
            // or key gives true.
            var condStr = isVisibleCondition.Source as IDictionary<String, object>;

            var path = isVisibleCondition.Path;

            if (condStr != null && path.Path != null && condStr.ContainsKey(path.Path))
                return (bool)condStr[path.Path];
            return true;
        }
        #endregion Methods
    }

    #endregion _IgnoreConditionItems
}
