using System.Xml;
using DalviVio.My.Web.UI.WebForms;
using Xunit;

namespace DalviVio.My.Tests
{
    public class SignatureTests
    {
        private static XmlDocument Unsigned()
        {
            var document = new XmlDocument();
            document.LoadXml("<FormData><Amount>10</Amount><Name>Ann</Name></FormData>");
            return document;
        }

        private static XmlDocument Signed(string id)
        {
            return new SignatureHelper(Unsigned()).CreateNewXmlSignature(id);
        }

        // Checking a signature takes the signatures out of the helper's document, so each check
        // gets its own copy.
        private static SignatureHelper Helper(XmlDocument document)
        {
            var copy = new XmlDocument();
            copy.LoadXml(document.OuterXml);
            return new SignatureHelper(copy);
        }

        [Fact]
        public void NewSignatureIsValidByIdAndByIndex()
        {
            var signed = Signed("S1");

            Assert.True(Helper(signed).IsXmlSignatureValid("S1"));
            Assert.True(Helper(signed).IsXmlSignatureValid(0));
            Assert.False(Helper(signed).IsXmlSignatureValid(1));
            Assert.Null(Helper(signed).SelectSingleSignature("S2"));
        }

        [Fact]
        public void DocumentChangedAfterSigningIsNotValid()
        {
            var signed = Signed("S1");
            signed.SelectSingleNode("/FormData/Amount").InnerText = "1000";

            Assert.False(Helper(signed).IsXmlSignatureValid("S1"));
        }

        [Fact]
        public void SignedDataComesBackFromTheSignature()
        {
            var data = new SignatureHelper(Signed("S1")).GetSignedXmlDataSet("S1");

            Assert.Equal("FormData", data.DocumentElement.Name);
            Assert.Equal("10", data.SelectSingleNode("/FormData/Amount").InnerText);
            Assert.Equal("Ann", data.SelectSingleNode("/FormData/Name").InnerText);
            Assert.Null(new SignatureHelper(Signed("S1")).GetSignedXmlDataSet("S2"));
        }

        [Fact]
        public void SecondSignatureKeepsTheFirst()
        {
            var first = Signed("S1");

            var both = new SignatureHelper(Unsigned()).CreateNewXmlSignature("S2", Helper(first).SelectSignatures());

            Assert.Equal(2, Helper(both).SelectSignatures().Count);
            Assert.True(Helper(both).IsXmlSignatureValid("S2"));
            Assert.True(Helper(both).IsXmlSignatureValid("S1"));
        }
    }
}
