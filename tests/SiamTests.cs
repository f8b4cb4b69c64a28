/*
 * Tests the shared request handling: DocumentParser decoding requests by directive type, the put
 * response writing itself as XML, and ManagedMode keeping a per-provider flag. Decode asserts the
 * disposition and hands back the directives and the rollback flag. Refused documents always come
 * back as an empty list with rollback false.
 */
using System.Collections.Generic;
using com.hp.siam.management;
using com.hp.siam.models;
using Xunit;

namespace com.hp.siam.tests
{
    public class SiamTests
    {
        public SiamTests()
        {
            TestMachine.Init();
        }

        /// <summary>
        /// Returns the decoded directives after asserting that the parser gave the expected
        /// disposition; rollback is passed through.
        /// </summary>
        static List<SiamDirective> Decode(string xml, SiamRequestDirectiveType type, out bool rollback, DocumentDispositionCode expected = DocumentDispositionCode.OK)
        {
            List<SiamDirective> directives;
            Assert.Equal(expected, new DocumentParser().DecodeRequestDirectives(xml, out directives, out rollback, type));
            return directives;
        }

        [Fact]
        public void DecodesEachDirectiveTypeWithItsMembersAndRollback()
        {
            bool rollback;
            // Rollback="true" sets rollback; when the attribute is absent, as in the put below, it
            // is false.
            var gets = Decode("<SiamRequest Rollback=\"true\"><SiamGet Name=\"A\"/><SiamGet Name=\"B\"/></SiamRequest>", SiamRequestDirectiveType.GET, out rollback);
            Assert.True(rollback);
            Assert.Equal(new[] { "A", "B" }, gets.ConvertAll(d => ((SiamGet)d).Name));

            var put = (SiamPut)Decode("<SiamRequest><SiamPut Name=\"N\" Value=\"V\"><BeamParam Name=\"bn\" Value=\"bv\" AuthString=\"auth\"/></SiamPut></SiamRequest>", SiamRequestDirectiveType.SiamPut, out rollback)[0];
            Assert.False(rollback);
            Assert.Equal("N", put.Name);
            Assert.Equal("V", put.Value);
            Assert.Equal("bn", put.BeamParams[0].Name);
            Assert.Equal("bv", put.BeamParams[0].Value);
            Assert.Equal("auth", put.BeamParams[0].AuthString);

            // The parameter value is entity-decoded, so "&lt;SiamRequest/&gt;" reads back as
            // "<SiamRequest/>".
            var exec = (SiamExec)Decode("<SiamRequest Rollback=\"false\"><SiamExec Method=\"M\"><SiamExecParameter Name=\"put\" Value=\"&lt;SiamRequest/&gt;\"/></SiamExec></SiamRequest>", SiamRequestDirectiveType.Exec, out rollback)[0];
            Assert.Equal("M", exec.Method);
            Assert.Equal("put", exec.Parameters[0].Name);
            Assert.Equal("<SiamRequest/>", exec.Parameters[0].Value);
        }

        /// <summary>
        /// Each row is refused: truncated XML, the wrong root element, no directives, a directive
        /// of another type, SiamGet without Name, SiamPut without Value, and SiamExec without
        /// Method. Rollback stays false even when the document asked for it.
        /// </summary>
        [Theory]
        [InlineData("<SiamRequest><SiamGet Name=", SiamRequestDirectiveType.Get)]
        [InlineData("<Request><SiamGet Name=\"A\"/></Request>", SiamRequestDirectiveType.Get)]
        [InlineData("<SiamRequest Rollback=\"true\"></SiamRequest>", SiamRequestDirectiveType.Get)]
        [InlineData("<SiamRequest Rollback=\"true\"><SiamPut Name=\"A\" Value=\"1\"/></SiamRequest>", SiamRequestDirectiveType.Get)]
        [InlineData("<SiamRequest><SiamGet/></SiamRequest>", SiamRequestDirectiveType.Get)]
        [InlineData("<SiamRequest><SiamPut Name=\"A\"/></SiamRequest>", SiamRequestDirectiveType.Put)]
        [InlineData("<SiamRequest><SiamExec/></SiamRequest>", SiamRequestDirectiveType.Exec)]
        public void RefusesWhatIsNotOneRequestOfTheAskedType(string xml, SiamRequestDirectiveType type)
        {
            bool rollback;
            Assert.Empty(Decode(xml, type, out rollback, DocumentDispositionCode.E_INVALID_DATA));
            Assert.False(rollback);
        }

        [Fact]
        public void WritesTheResponseDocument()
        {
            string xml;
            var rsp = new SiamPutResponse()
            {
                responses = new List<SiamPutItemResponse>() { new SiamPutItemResponse() { Code = 8, Name = "A&B", Subcode = 6, Info = "Permission denied." } }
            };
            // toXml returns the disposition it is given and writes it as the document Code
            // (E_INVALID_DATA becomes "2").
            Assert.Equal(DocumentDispositionCode.E_INVALID_DATA, rsp.toXml(DocumentDispositionCode.E_INVALID_DATA, out xml));
            // Item attributes are escaped ("A&B" becomes "A&amp;B") and indented. Line breaks are
            // adjusted to the platform's newline before comparing.
            Assert.Equal("<SiamResponse Code=\"2\">\r\n  <SiamPutItemResponse Code=\"8\" Name=\"A&amp;B\" Subcode=\"6\" Info=\"Permission denied.\" />\r\n</SiamResponse>".Replace("\r\n", System.Environment.NewLine), xml);
        }

        /// <summary>
        /// Builds a SetComponentManagedMode exec with a single ManagedMode parameter.
        /// </summary>
        static SiamExec ManagedModeExec(string value)
        {
            var exec = new SiamExec() { Method = "SetComponentManagedMode" };
            exec.Parameters.Add(new SiamExecParameter() { Name = "ManagedMode", Value = value });
            return exec;
        }

        /// <summary>
        /// Values match without regard to case ("enable", "DISABLE"), and the flag is kept per
        /// provider id. An unknown value, a missing parameter or an empty id returns false and
        /// leaves the flag as it was.
        /// </summary>
        [Fact]
        public void ManagedModeIsSetRefusedAndReadBack()
        {
            var mode = new ManagedMode();
            Assert.True(mode.SetComponentManagedMode(ManagedModeExec("enable"), "provider-a"));
            Assert.True(mode.IsManaged("provider-a"));
            Assert.False(mode.IsManaged("provider-b"));

            Assert.False(mode.SetComponentManagedMode(ManagedModeExec("Maybe"), "provider-a"));
            Assert.False(mode.SetComponentManagedMode(new SiamExec() { Method = "SetComponentManagedMode" }, "provider-a"));
            Assert.False(mode.SetComponentManagedMode(ManagedModeExec("Disable"), ""));
            Assert.True(mode.IsManaged("provider-a"));

            Assert.True(mode.SetComponentManagedMode(ManagedModeExec("DISABLE"), "provider-a"));
            Assert.False(mode.IsManaged("provider-a"));
        }
    }
}
