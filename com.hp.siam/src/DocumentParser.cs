/*
 * Turns a request document into typed directives all at once or not at all. The root is parsed and
 * checked, then every child must carry the element name for the requested type. Each child is
 * decoded by Decode, and a null from any child rejects the whole document. Rollback is read last,
 * so it is set only when every directive decoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace com.hp.siam.models
{
    /// <summary>
    /// Decodes &lt;SiamRequest Rollback=".."&gt; documents whose children are SiamGet, SiamPut
    /// (with BeamParam children) or SiamExec (with SiamExecParameter children) elements.
    /// </summary>
    public class DocumentParser
    {
        /// <summary>
        /// Returns OK with the directives in document order, or E_INVALID_DATA with an empty list
        /// and rollback false when the document is not one request of the asked type.
        /// </summary>
        public DocumentDispositionCode DecodeRequestDirectives(string xml, out List<SiamDirective> directives, out bool rollback, SiamRequestDirectiveType type)
        {
            // Set before the try, so both out values hold something on every return path,
            // including the catches.
            directives = new List<SiamDirective>();
            rollback = false;
            try
            {
                XElement root = XDocument.Parse(xml).Root;
                // The alias spellings share values, so Put, SiamPut and PUT all expect "SiamPut".
                // Any type that is neither Get nor Put expects "SiamExec".
                string expected = "Siam" + (type == SiamRequestDirectiveType.Get ? "Get" : type == SiamRequestDirectiveType.Put ? "Put" : "Exec");
                // Rejects a wrong root name, an empty request and a mix of types. For example, a
                // SiamGet and a SiamPut child under one root fail a Get request.
                if (root.Name != "SiamRequest" || !root.Elements().Any() || root.Elements().Any(e => e.Name != expected))
                {
                    return DocumentDispositionCode.E_INVALID_DATA;
                }

                var decoded = root.Elements().Select(e => Decode(e, type)).ToList();
                // A null marks a child missing a required attribute. One bad child rejects all,
                // and directives stays the empty list.
                if (decoded.Contains(null))
                {
                    return DocumentDispositionCode.E_INVALID_DATA;
                }
                directives = decoded;
                // Only "true" in any letter case sets rollback. A missing attribute casts to null,
                // and a value such as "1" also gives false.
                rollback = string.Equals((string)root.Attribute("Rollback"), "true", StringComparison.OrdinalIgnoreCase);
                return DocumentDispositionCode.OK;
            }
            catch (XmlException e)
            {
                State.logger.verbose("DecodeRequestDirectives(): {0}", e.Message);
            }
            catch (ArgumentNullException e)
            {
                // XDocument.Parse throws this when the text itself is null.
                State.logger.verbose("DecodeRequestDirectives(): {0}", e.Message);
            }
            return DocumentDispositionCode.E_INVALID_DATA;
        }

        /// <summary>
        /// Returns null when a required attribute is missing.
        /// </summary>
        static SiamDirective Decode(XElement e, SiamRequestDirectiveType type)
        {
            if (type == SiamRequestDirectiveType.Get)
            {
                // Only the attribute's presence is checked, so Name="" decodes as an empty name.
                return e.Attribute("Name") == null ? null : new SiamGet() { Name = (string)e.Attribute("Name") };
            }
            if (type == SiamRequestDirectiveType.Put)
            {
                if (e.Attribute("Name") == null || e.Attribute("Value") == null)
                {
                    return null;
                }
                // BeamParam children are not validated. A missing attribute there leaves that
                // field null instead of rejecting the directive.
                return new SiamPut()
                {
                    Name = (string)e.Attribute("Name"),
                    Value = (string)e.Attribute("Value"),
                    BeamParams = e.Elements("BeamParam").Select(b => new BeamParam()
                    {
                        Name = (string)b.Attribute("Name"),
                        Value = (string)b.Attribute("Value"),
                        AuthString = (string)b.Attribute("AuthString")
                    }).ToList()
                };
            }
            // Every type other than Get and Put is decoded as an Exec directive.
            if (e.Attribute("Method") == null)
            {
                return null;
            }
            return new SiamExec()
            {
                Method = (string)e.Attribute("Method"),
                Parameters = e.Elements("SiamExecParameter").Select(p => new SiamExecParameter()
                {
                    Name = (string)p.Attribute("Name"),
                    Value = (string)p.Attribute("Value")
                }).ToList()
            };
        }
    }
}
