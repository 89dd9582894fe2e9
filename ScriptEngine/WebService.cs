/*
 * Builds a callable client for a remote service at run time. FromUri first reads the service's
 * WSDL, generates a SOAP proxy with ServiceDescriptionImporter and compiles it through CodeDom. If
 * any step throws, including on a null assembly, FromUri starts over with a fresh instance and
 * imports WCF metadata instead. Either path fills asm, types, defaultType and defaultInstance, and
 * FromUri returns null when both fail. Invoke then calls a method of defaultInstance by name,
 * converting string arguments to the parameter types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Web.Services.Description;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Globalization;

namespace TelsaLio.ScriptEngine
{
    class WebService
    {
        protected Assembly asm;
        private ServiceEndpoint ServiceEndpoint;
        private Type defaultType;
        private object defaultInstance;
        private Uri uri;
        /// <summary>
        /// Returns null when the reader does not see a WSDL document or the generated proxy fails
        /// to compile.
        /// </summary>
        private static Assembly LoadWSDL(Uri ServiceUri)
        {
            // A trailing "?wsdl", in any case, is stripped and then re-added, so both URL forms
            // make the same request.
            string UrlPathString = ServiceUri.ToString();
            if (UrlPathString.EndsWith("?wsdl", StringComparison.OrdinalIgnoreCase))
            {
                UrlPathString = UrlPathString.Remove(UrlPathString.Length - 5);
            }
            using (XmlTextReader xmlreader = new XmlTextReader(UrlPathString + "?wsdl"))
            {
                // A document that carries a DTD makes the reader throw instead of processing it,
                // and FromUri's catch then moves on to the WCF path.
                xmlreader.DtdProcessing = DtdProcessing.Prohibit;
                if (System.Web.Services.Description.ServiceDescription.CanRead(xmlreader))
                {
                    System.Web.Services.Description.ServiceDescription mServiceDescription = System.Web.Services.Description.ServiceDescription.Read(xmlreader);
                    ServiceDescriptionImporter mServiceDescriptionImporter = new ServiceDescriptionImporter();
                    // "Soap" selects the SOAP 1.1 binding, and Client style generates proxy
                    // classes, with properties rather than public fields.
                    mServiceDescriptionImporter.ProtocolName = "Soap";
                    mServiceDescriptionImporter.AddServiceDescription(mServiceDescription, null, UrlPathString);
                    mServiceDescriptionImporter.Style = ServiceDescriptionImportStyle.Client;
                    mServiceDescriptionImporter.CodeGenerationOptions = CodeGenerationOptions.GenerateProperties;
                    return CompileService(mServiceDescriptionImporter);
                }
            }
            return null;
        }
        /// <summary>
        /// CompilerResults.Errors also holds warnings; only an error makes this return null.
        /// </summary>
        private static Assembly CompileService(ServiceDescriptionImporter importer)
        {
            //Create CodeNamespace and CodeCompileUnit Objects.
            CodeNamespace codenamespace = new CodeNamespace();
            // The namespace has no name, so the generated types sit in the global namespace and
            // their simple Name is also the full name FromUri passes to CreateInstance.
            CodeCompileUnit codecompileunit = new CodeCompileUnit();
            codecompileunit.Namespaces.Add(codenamespace);
            importer.Import(codenamespace, codecompileunit);

            CodeDomProvider mCodeDomProvider =
                     CodeDomProvider.CreateProvider("CSharp");

            //specify the compiler options
            CompilerParameters mCompilerParameters = new CompilerParameters(new string[] { "System.Web.Services.dll", "System.Xml.dll" });

            CompilerResults mCompilerResults =
                mCodeDomProvider.CompileAssemblyFromDom(mCompilerParameters,
                new CodeCompileUnit[] { codecompileunit });

            if (mCompilerResults.Errors.HasErrors)
            {
                return null; //failed.
            }  //compile error!

            return mCompilerResults.CompiledAssembly;
        }
        /// <summary>
        /// Fetches metadata with HTTP GET, following references to further documents, and imports
        /// every contract and endpoint. It keeps the first endpoint only if none was set, then
        /// compiles the generated contracts and clients into an in-memory assembly stored in asm.
        /// </summary>
        public void LoadWCF(Uri ServiceUri)
        {
            MetadataExchangeClient metaClient = new MetadataExchangeClient(ServiceUri, MetadataExchangeClientMode.HttpGet);
            metaClient.ResolveMetadataReferences = true;
            MetadataSet metaDocs = metaClient.GetMetadata();

            WsdlImporter importer = new WsdlImporter(metaDocs);

            // Generate type information for each service contract
            ServiceContractGenerator contractGenerator = new ServiceContractGenerator();
            System.Collections.ObjectModel.Collection<ContractDescription> contracts = importer.ImportAllContracts();
            ServiceEndpointCollection allEndPoints = importer.ImportAllEndpoints();


            //ws information
            if (ServiceEndpoint == null && allEndPoints.Count > 0)
                ServiceEndpoint = allEndPoints.First();
            Dictionary<string, IEnumerable<ServiceEndpoint>> serviceEndpoints = new Dictionary<string, IEnumerable<ServiceEndpoint>>();

            foreach (ContractDescription contract in contracts)
            {
                contractGenerator.GenerateServiceContractType(contract);
                serviceEndpoints[contract.Name] = allEndPoints.Where(se => se.Contract.Name == contract.Name).ToList();
            }

            CodeGeneratorOptions options = new CodeGeneratorOptions();
            options.BracingStyle = "C"; 
            var codeDomProvider = CodeDomProvider.CreateProvider("C#");


            var compilerParameters = new CompilerParameters(new string[] {
                "System.dll",
                "System.ServiceModel.dll",
                "System.Runtime.Serialization.dll"});
            compilerParameters.GenerateInMemory = true;

            CompilerResults results = codeDomProvider.CompileAssemblyFromDom(compilerParameters, contractGenerator.TargetCompileUnit);

            asm = results.CompiledAssembly;
        }

        /// <summary>
        /// Keyed by simple type name; two exported types with the same name make Add throw, which
        /// fails that loading path.
        /// </summary>
        protected Dictionary<string, Type> types = new Dictionary<string, Type>();
        public static WebService FromUri(Uri uri)
        {
            WebService webservice = new WebService();
            try
            {
                // A null assembly throws on GetExportedTypes, and a missing client type throws on
                // defaultType.Name; both end in the catch below.
                webservice.asm = LoadWSDL(uri);
                foreach (Type t in webservice.asm.GetExportedTypes())
                {
                    webservice.types.Add(t.Name, t);

                    // Picks the first exported SOAP client class as the client type to instantiate;
                    // its own constructor takes the service address from the WSDL.
                    if (webservice.defaultType == null && t.IsClass && typeof(System.Web.Services.Protocols.SoapHttpClientProtocol).IsAssignableFrom(t))
                    {
                        webservice.defaultType = t;
                    }
                }
                webservice.uri = uri;
                webservice.defaultInstance = webservice.asm.CreateInstance(webservice.defaultType.Name);
            }
            catch (Exception)
            {
                webservice = null;
            }
            if(webservice == null) {
                try
                {
                    webservice = new WebService();
                    webservice.LoadWCF(uri);
                    foreach (Type t in webservice.asm.GetExportedTypes())
                    {
                        webservice.types.Add(t.Name, t);

                        // Generated WCF clients derive from ClientBase, which implements
                        // ICommunicationObject; GetInterface matches the interface by name only.
                        if (webservice.defaultType == null && t.IsClass && t.GetInterface(typeof(ICommunicationObject).Name) != null)
                        {
                            webservice.defaultType = t;
                        }
                    }
                    webservice.uri = uri;
                    // Uses the client constructor that takes a binding and an endpoint address,
                    // both from the endpoint LoadWCF kept. With no endpoint, ServiceEndpoint is
                    // null and this throws into the catch.
                    webservice.defaultInstance = webservice.asm.CreateInstance(webservice.defaultType.Name, false, BindingFlags.CreateInstance, null, new object[] { webservice.ServiceEndpoint.Binding, webservice.ServiceEndpoint.Address }, CultureInfo.CurrentCulture, null);
                }
                catch (Exception)
                {
                    webservice = null;
                }
            }
           
            return webservice;
        }
        public static WebService FromUri(string uri)
        {
            return WebService.FromUri(new Uri(uri));
        }

        /// <summary>
        /// Strings are matched to parameters in order, skipping out parameters. For M(int a, out
        /// string b) with ["FF"], a receives 255 and the result maps "b" to the value M wrote.
        /// </summary>
        public Dictionary<string, object> Invoke(string Method, params string[] parameters)
        {
            try
            {
                // Looking the method up by name alone throws for an overloaded name and returns
                // null for an unknown one; both end in the wrapping exception below.
                MethodInfo method = defaultInstance.GetType().GetMethod(Method);
                ParameterInfo[] methodParams = method.GetParameters();
                var paramsToPass = new List<object>();
                int index = 0;
                for (int i = 0; i < methodParams.Count(); i++)
                {
                    if (methodParams[i].IsOut)
                    {
                        // An out parameter gets a null slot and consumes no input string, so index
                        // can trail i.
                        paramsToPass.Add(null);
                    }
                    else
                    {
                        // Too few strings throw IndexOutOfRangeException here.
                        string s = parameters[index++];
                        if (methodParams[i].ParameterType.IsByRef)
                        {
                            // For a ref parameter, the element type decides the conversion, by the
                            // same rules as plain parameters below.
                            if (methodParams[i].ParameterType.GetElementType().IsAssignableFrom(typeof(string)))
                            {
                                paramsToPass.Add(s);
                            }
                            else
                            {
                                MethodInfo parse = methodParams[i].ParameterType.GetElementType().GetMethod("Parse", new Type[] { typeof(string), typeof(NumberStyles) });
                                paramsToPass.Add(parse.Invoke(null, new object[] { s, NumberStyles.HexNumber }));
                            }
                        }
                        else if (methodParams[i].ParameterType.IsAssignableFrom(typeof(string)))
                        {
                            paramsToPass.Add(s);
                        }
                        else
                        {
                            // Other types need a static Parse(string, NumberStyles), and the text
                            // is read as hexadecimal, so "10" gives 16 and "1A" gives 26 for an
                            // int. A type without that overload leaves parse null and the call
                            // throws.
                            MethodInfo parse = methodParams[i].ParameterType.GetMethod("Parse", new Type[] { typeof(string), typeof(NumberStyles) });
                            paramsToPass.Add(parse.Invoke(null, new object[] { s, NumberStyles.HexNumber }));
                        }
                    }
                }

                // MethodInfo.Invoke writes ref and out results back into this array, so it is kept
                // and read after the call.
                object[] length_ref = paramsToPass.ToArray();

                object retVal = method.Invoke(
                        defaultInstance,
                        length_ref
                        );
                Dictionary<string, object> returnValues = new Dictionary<string, object>();
                // When this check passes, the return value goes under the empty-string key, which
                // no parameter name can take.
                if (!method.ReturnType.IsAssignableFrom(typeof(void)))
                {
                    returnValues[""] = retVal;
                }
                for (int i = 0; i < methodParams.Count(); i++)
                {
                    if (methodParams[i].IsOut || methodParams[i].ParameterType.IsByRef)
                    {
                        returnValues[methodParams[i].Name] = length_ref[i];
                    }
                }
                return returnValues;
            }
            catch (Exception e)
            {
                // Only the method name and the caught message carry over; the original exception
                // is not attached.
                throw new Exception(string.Format("Exception to call web servie - {0} : {1}", Method, e.Message));
            }
        }
    }
}
