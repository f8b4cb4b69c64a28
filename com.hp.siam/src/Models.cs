/*
 * Holds the request and response data types of a SIAM exchange. DocumentParser builds the
 * directive classes from a request. Providers fill the item response classes, and SiamResponse
 * serializes a list of them by reflecting over their public fields. The disposition enums give the
 * overall and per-item results, with aliases sharing values.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace com.hp.siam.models
{
    /// <summary>
    /// The result of a whole SIAM document.
    /// </summary>
    public enum DocumentDispositionCode
    {
        /// <summary>
        /// OK and Success share 0, so either spelling gives the same value and the same Code in a
        /// response.
        /// </summary>
        OK = 0,
        Success = 0,
        OperationFailed = 1,
        E_INVALID_DATA = 2,
        DOCUMENT_CLASS_VERSION_MISMATCH = 3
    }

    /// <summary>
    /// The parts spell each directive type three ways; the spellings share one value.
    /// </summary>
    public enum SiamRequestDirectiveType
    {
        Get = 0,
        SiamGet = 0,
        GET = 0,
        Put = 1,
        SiamPut = 1,
        PUT = 1,
        Exec = 2,
        SiamExec = 2,
        EXEC = 2
    }

    public class SiamDirective
    {
        /// <summary>
        /// Keyed by value, so OK stands for Success too. Adding a Success entry would repeat the
        /// key and fail the type's initialization.
        /// </summary>
        public static readonly Dictionary<ItemDispositionCode, string> ItemDispositionCodeDictionary = new Dictionary<ItemDispositionCode, string>()
        {
            { ItemDispositionCode.OK, "OK" },
            { ItemDispositionCode.OperationFailed, "Operation failed." },
            { ItemDispositionCode.UNRECOGNIZED_ITEM, "Item is not recognized." },
            { ItemDispositionCode.NotExist, "Item does not exist." },
            { ItemDispositionCode.NotSupported, "Item is not supported." },
            { ItemDispositionCode.NotPreset, "Item is not present." },
            { ItemDispositionCode.SystemCallFailure, "System call failed." },
            { ItemDispositionCode.TimedOutWaiting, "Timed out waiting." },
            { ItemDispositionCode.PermissionDenied, "Permission denied." },
            { ItemDispositionCode.DependencyError, "Dependency error." }
        };
    }

    public class SiamGet : SiamDirective
    {
        public string Name;
    }

    public class SiamPut : SiamDirective
    {
        public string Name;
        public string Value;
        /// <summary>
        /// Starts empty, but DocumentParser assigns its own list built from the BeamParam children.
        /// </summary>
        public List<BeamParam> BeamParams = new List<BeamParam>();
    }

    public class BeamParam
    {
        public string Name;
        public string Value;
        /// <summary>
        /// CheckSetBiosSettings sends this, behind a fixed prefix, as the password for the BIOS
        /// step whose setting name equals Name.
        /// </summary>
        public string AuthString;
    }

    public class SiamExec : SiamDirective
    {
        public string Method;
        /// <summary>
        /// ManagedMode looks up its ManagedMode entry here by Name, and accepts a null list.
        /// </summary>
        public List<SiamExecParameter> Parameters = new List<SiamExecParameter>();
    }

    public class SiamExecParameter
    {
        public string Name;
        public string Value;
    }

    public class SiamGetItemResponse
    {
        /// <summary>
        /// Plain int fields are value types, so SiamResponse always writes them, even when they are
        /// 0.
        /// </summary>
        public int Code;
        public string Name;
        public string Value;
        public string InterpretAs;
        public string Info;
        public int Subcode;
        public string SubcodeInfo;
    }

    public class SiamPutItemResponse
    {
        public int Code;
        public string Name;
        public int Subcode;
        public string SubcodeInfo;
        public string Info;
    }

    public class SiamExecResponseMethodItem
    {
        public int Code;
        public string Method;
        public string Info;
    }

    /// <summary>
    /// Writes &lt;SiamResponse Code="n"&gt; with one element per item, named after its class, its
    /// members as attributes (null members left out). Returns code.
    /// </summary>
    public abstract class SiamResponse<T>
    {
        /// <summary>
        /// May be left null; toXml then writes a response with no items.
        /// </summary>
        public List<T> responses;

        public DocumentDispositionCode toXml(DocumentDispositionCode code, out string xml)
        {
            // The code is written as its number, so OK and Success both appear as Code="0".
            var root = new XElement("SiamResponse", new XAttribute("Code", (int)code));
            foreach (T item in responses ?? new List<T>())
            {
                // The element takes the item class name, for example SiamPutItemResponse.
                var element = new XElement(typeof(T).Name);
                // Only public fields are written; any property on an item class would not be.
                foreach (var field in typeof(T).GetFields())
                {
                    object value = field.GetValue(item);
                    // Null strings are dropped, so Name="Secure Boot" with Code 0 and Subcode 0
                    // writes attributes Code, Name and Subcode, with no Info or SubcodeInfo.
                    if (value != null)
                    {
                        element.Add(new XAttribute(field.Name, value));
                    }
                }
                root.Add(element);
            }
            xml = root.ToString();
            // Returns the given code unchanged, so a caller can return the serialized result in
            // one step.
            return code;
        }
    }

    public class SiamGetResponse : SiamResponse<SiamGetItemResponse> { }
    public class SiamPutResponse : SiamResponse<SiamPutItemResponse> { }
    public class SiamExecResponse : SiamResponse<SiamExecResponseMethodItem> { }
}
