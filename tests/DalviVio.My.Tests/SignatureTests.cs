/*
 * Checks SignatureHelper on a small FormData document. It covers creating an XML signature under
 * an id, validating it by id or by position, reading back the signed data, and adding a second
 * signature beside existing ones. Each check wraps a document in a new SignatureHelper, and Signed
 * returns the document that CreateNewXmlSignature produces.
 */
using System.Xml;
using DalviVio.My.Web.UI.WebForms;
using Xunit;

namespace DalviVio.My.Tests
{
    public class SignatureTests
    {
        private static XmlDocument Unsigned()
        {
            // Every call builds the same content, so separately built documents sign the same
            // data.
            var document = new XmlDocument();
            document.LoadXml("<FormData><Amount>10</Amount><Name>Ann</Name></FormData>");
            return document;
        }

        private static XmlDocument Signed(string id)
        {
            return new SignatureHelper(Unsigned()).CreateNewXmlSignature(id);
        }

        [Fact]
        public void NewSignatureIsValidByIdAndByIndex()
        {
            var signed = Signed("S1");

            Assert.True(new SignatureHelper(signed).IsXmlSignatureValid("S1"));
            Assert.True(new SignatureHelper(signed).IsXmlSignatureValid(0));
            // With a single signature, index 1 gives false rather than an error.
            Assert.False(new SignatureHelper(signed).IsXmlSignatureValid(1));
            Assert.Null(new SignatureHelper(signed).SelectSingleSignature("S2"));
            // Checking leaves the signature in the caller's document.
            Assert.Equal(1, new SignatureHelper(signed).SelectSignatures().Count);
        }

        [Fact]
        public void DocumentChangedAfterSigningIsNotValid()
        {
            var signed = Signed("S1");
            // Changing a signed value after signing makes the check fail.
            signed.SelectSingleNode("/FormData/Amount").InnerText = "1000";

            Assert.False(new SignatureHelper(signed).IsXmlSignatureValid("S1"));
        }

        [Fact]
        public void SignedDataComesBackFromTheSignature()
        {
            // Returns the FormData element as it was signed.
            var data = new SignatureHelper(Signed("S1")).GetSignedXmlDataSet("S1");

            Assert.Equal("FormData", data.DocumentElement.Name);
            Assert.Equal("10", data.SelectSingleNode("/FormData/Amount").InnerText);
            Assert.Equal("Ann", data.SelectSingleNode("/FormData/Name").InnerText);
            // An unknown id gives null.
            Assert.Null(new SignatureHelper(Signed("S1")).GetSignedXmlDataSet("S2"));
        }

        [Fact]
        public void SecondSignatureKeepsTheFirst()
        {
            var first = Signed("S1");

            // The signatures passed in are kept beside the new one. Both validate because the
            // unsigned document holds the same data that S1 signed.
            var both = new SignatureHelper(Unsigned()).CreateNewXmlSignature("S2", new SignatureHelper(first).SelectSignatures());

            Assert.Equal(2, new SignatureHelper(both).SelectSignatures().Count);
            Assert.True(new SignatureHelper(both).IsXmlSignatureValid("S2"));
            Assert.True(new SignatureHelper(both).IsXmlSignatureValid("S1"));

            // Signing the already signed document with S1's list still yields two signatures, not
            // three.
            var again = new SignatureHelper(first).CreateNewXmlSignature("S2", new SignatureHelper(first).SelectSignatures());
            Assert.Equal(2, new SignatureHelper(again).SelectSignatures().Count);
            Assert.True(new SignatureHelper(again).IsXmlSignatureValid("S2"));

            var changed = Unsigned();
            changed.SelectSingleNode("/FormData/Amount").InnerText = "1000";
            // When the data differs from what the given signatures cover, CreateNewXmlSignature
            // returns null instead of a document.
            Assert.Null(new SignatureHelper(changed).CreateNewXmlSignature("S2", new SignatureHelper(first).SelectSignatures()));
        }
    }
}
