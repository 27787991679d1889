using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Web;
using DalviVio.My.Diagnostics;

namespace DalviVio.My.Web.UI.WebForms {
  /// <summary>
  /// This class can create a signed XmlDocument or check if a XmlDocument signature is valid.
  /// If you need ClientCertificate signature, the code should be in a web page (allowInsecure="true" is required to read the certificate).
  /// </summary>
  public class SignatureHelper {

    /// <summary>
    /// Each instance gets its own id and creation time, passed to every TraceMethod so that trace
    /// lines from one helper can be grouped.
    /// </summary>
    private readonly string classInstanceId;
    private readonly DateTime classInstanceCreatedAt;

    private TraceMethod GetTrace(string methodName, List<KeyValuePair<string, object>> parameters = null) {
      return new TraceMethod(MyTraceSource, methodName, parameters, this.classInstanceId, this.classInstanceCreatedAt);
    }

    /// <summary>
    /// A single trace source shared by all instances, so listeners configured under this name see
    /// every SignatureHelper.
    /// </summary>
    private static readonly System.Diagnostics.TraceSource MyTraceSource = new System.Diagnostics.TraceSource("DalviVio.My.Web.UI.WebForms.SignatureHelper");

    /// <summary>
    /// Not readonly: GetXmlWithoutSignature briefly points this field at a clone and then restores
    /// it.
    /// </summary>
    private XmlDocument xmlDoc;
    private readonly HttpClientCertificate clientCertificate;

    /// <summary>
    /// Initializes a new instance of the SignatureHelper class with a XmlDocument object.
    /// </summary>
    /// <param name="xmlDoc">XmlDocument to sign or verify.</param>
    public SignatureHelper(XmlDocument xmlDoc) { this.classInstanceId = Guid.NewGuid().ToString("N");
      this.classInstanceCreatedAt = DateTime.Now;
      TraceMethod __wfgTraceMethod = this.GetTrace("SignatureHelper", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(xmlDoc), xmlDoc)});
      __wfgTraceMethod.TraceEnter();
      try {
        this.xmlDoc = xmlDoc;

        __wfgTraceMethod.TraceReturn(null);

      }
      catch (Exception ex) {
        __wfgTraceMethod.TraceThrow(ex);
        throw;
      }
    }

    /// <summary>
    /// Initializes a new instance of the SignatureHelper class with a XmlDocument object and a HttpClientCertificate instance.
    /// If you need ClientCertificate signature, the code should be in a web page:
    /// <code>
    /// this.signature = new SignatureHelper(this.xmlDocument, Request.ClientCertificate);
    /// </code>
    /// </summary>
    /// <param name="xmlDoc">XmlDocument to sign or verify.</param>
    /// <param name="clientCertificate">ClientCertificate object to read the identity</param>
    public SignatureHelper(XmlDocument xmlDoc, HttpClientCertificate clientCertificate) { this.classInstanceId = Guid.NewGuid().ToString("N");
      this.classInstanceCreatedAt = DateTime.Now;
      TraceMethod __wfgTraceMethod = this.GetTrace("SignatureHelper", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(xmlDoc), xmlDoc), 
                  new KeyValuePair<string, object>(nameof(clientCertificate), clientCertificate)});
      __wfgTraceMethod.TraceEnter();
      try {
        this.xmlDoc = xmlDoc;
        this.clientCertificate = clientCertificate;

        __wfgTraceMethod.TraceReturn(null);

      }
      catch (Exception ex) {
        __wfgTraceMethod.TraceThrow(ex);
        throw;
      }
    }

    /// <summary>
    /// Initializes a new instance of the SignatureHelper class with the path of a XmlDocument file.
    /// </summary>
    /// <param name="filename">Path of the XmlDocument file to load.</param>
    public SignatureHelper(string filename) { this.classInstanceId = Guid.NewGuid().ToString("N");
      this.classInstanceCreatedAt = DateTime.Now;
      TraceMethod __wfgTraceMethod = this.GetTrace("SignatureHelper", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(filename), filename)});
      __wfgTraceMethod.TraceEnter();
      try {
        this.xmlDoc = new XmlDocument();
        this.xmlDoc.Load(filename);

        __wfgTraceMethod.TraceReturn(null);

      }
      catch (Exception ex) {
        __wfgTraceMethod.TraceThrow(ex);
        throw;
      }
    }

    /// <summary>
    /// Initializes a new instance of the SignatureHelper class with the path of a XmlDocument file and a HttpClientCertificate.
    /// If you need ClientCertificate signature, the code should be in a web page. You also need to set the allowInsecure="true" to read the certificate.
    /// Notes also the requireClientCert="true" attribut url &lt;authentication&gt; element because the client certificate is only available for HTTPS requests.
    /// Furthermore HTTPS requests must go to a specific port configured in IIS Server Certificates.
    /// <code>
    /// this.signature = new SignatureHelper(filename, Request.ClientCertificate);
    /// </code>
    /// </summary>
    /// <param name="filename">Path of the XmlDocument file to load.</param>
    /// <param name="clientCertificate">ClientCertificate object to read the identity.</param>
    public SignatureHelper(string filename, HttpClientCertificate clientCertificate) { this.classInstanceId = Guid.NewGuid().ToString("N");
      this.classInstanceCreatedAt = DateTime.Now;
      TraceMethod __wfgTraceMethod = this.GetTrace("SignatureHelper", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(filename), filename), 
                  new KeyValuePair<string, object>(nameof(clientCertificate), clientCertificate)});
      __wfgTraceMethod.TraceEnter();
      try {
        this.xmlDoc = new XmlDocument();
        this.xmlDoc.Load(filename);
        this.clientCertificate = clientCertificate;

        __wfgTraceMethod.TraceReturn(null);

      }
      catch (Exception ex) {
        __wfgTraceMethod.TraceThrow(ex);
        throw;
      }
    }

    /// <summary>
    /// Add a signed element to the "Signature list" for the current XmlDocument.
    /// </summary>
    /// <param name="newId">Id of the new signature node in the Signature list for the current XmlDocument.</param>
    /// <returns>The current XmlDocument with a new signature node is returned.</returns>
    public XmlDocument CreateNewXmlSignature(string newId) {
      TraceMethod __wfgTraceMethod = this.GetTrace("CreateNewXmlSignature", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(newId), newId)});
      __wfgTraceMethod.TraceEnter();
      // Signing works on a copy made through OuterXml, so this.xmlDoc keeps no trace of the new
      // signature. Existing signatures stay in the copy.
      var doc = new XmlDocument();
      doc.LoadXml(this.xmlDoc.OuterXml);

      var retValue = this.CreateNewXmlSignature(newId, doc);

      __wfgTraceMethod.TraceReturnValue(retValue);
      return retValue;
    }

    /// <summary>
    /// Add a signed element to the "Signature list" for the current XmlDocument and check if signatures, located in an XmlNodeList object, are still valid.
    /// </summary>
    /// <param name="newId">Id of the new signature node in the Signature list for the current XmlDocument.</param>
    /// <param name="otherSignatures">The XmlNodeList object for the current XmlDocument, containing nodes to verify.</param>
    /// <returns>The current XmlDocument with a new signature node is returned or null if one signature is corrupted.</returns>
    public XmlDocument CreateNewXmlSignature(string newId, XmlNodeList otherSignatures) {
      TraceMethod __wfgTraceMethod = this.GetTrace("CreateNewXmlSignature", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(newId), newId), 
                  new KeyValuePair<string, object>(nameof(otherSignatures), otherSignatures)});
      __wfgTraceMethod.TraceEnter();
      // The new signature is made on the document without its signatures, which are then checked and appended.
      var doc = new XmlDocument();
      doc.LoadXml(this.GetXmlWithoutSignature().OuterXml);
      doc = this.CreateNewXmlSignature(newId, doc);

      // Each given signature is checked against the current document with every signature removed.
      // The first invalid or unreadable one discards the newly signed copy, and null is returned.
      foreach (XmlNode sig in otherSignatures) {
        SignedXml xmlsig_verify = new SignedXml(doc);
        try {
          // LoadXml throws CryptographicException on a malformed Signature element; the catch
          // below turns that into a null result.
          xmlsig_verify.LoadXml((XmlElement)sig);
          if (!this.IsXmlSignatureValid((XmlElement)sig)) {
            __wfgTraceMethod.TraceReturnValue(null);
            return null;
          }
          XmlElement sigelem = xmlsig_verify.GetXml();
          // Every signature passed in must carry an Id attribute; without one this line throws
          // NullReferenceException, which is not caught here.
          sigelem.SetAttribute("Id", sig.Attributes["Id"].Value);
          doc.DocumentElement.AppendChild(sigelem);
        }
        catch (CryptographicException cex) {
          __wfgTraceMethod.TraceError(cex.Message);
          __wfgTraceMethod.TraceReturnValue(null);
          return null;
        }

      }

      __wfgTraceMethod.TraceReturnValue(doc);
      return doc;
    }

    /// <summary>
    /// Signs doc in place and returns it, or returns null for a null doc. Each call makes a new RSA
    /// key, so no two signatures share a key.
    /// </summary>
    private XmlDocument CreateNewXmlSignature(string newId, XmlDocument doc) {
      TraceMethod __wfgTraceMethod = this.GetTrace("CreateNewXmlSignature", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(newId), newId), 
                  new KeyValuePair<string, object>(nameof(doc), doc)});
      __wfgTraceMethod.TraceEnter();
      if (doc == null) {
        __wfgTraceMethod.TraceReturnValue(null);
        return null;
      }

      SignedXml signedXml = new SignedXml(doc);
      // The key is created here and never stored. Only its public half survives, in the KeyInfo
      // added below, and verification relies on that.
      RSA rsa = new RSACryptoServiceProvider();
      signedXml.SigningKey = rsa;
      // Copies the root's child elements into an Object whose Id is the root's name. For a root
      // <Order>, the Object gets Id="Order", which GetSignedXmlDataSet looks up later.
      var dataobj = new DataObject() {
        Data = doc.DocumentElement.SelectNodes("*"),
        Id = doc.DocumentElement.Name
      };
      signedXml.AddObject(dataobj);
      // The empty URI references the whole document. The enveloped transform leaves the Signature
      // element that holds it out of the digest, so appending the signature does not change what
      // was signed.
      Reference reference = new Reference("");
      reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
      signedXml.AddReference(reference);

      // The certificate is added only when the request actually sent one, so a missing client
      // certificate gives a signature with just the document reference.
      if ((this.clientCertificate != null) && (this.clientCertificate.IsPresent)) {
        var cert = new X509Certificate(this.clientCertificate.Certificate);
        var keyClause = new KeyInfoX509Data(cert);
        var keyInfoClientCert = new KeyInfo();
        keyInfoClientCert.AddClause(keyClause);

        // The certificate goes into its own Object with Id "ClientCertificate". The
        // "#ClientCertificate" reference then makes the certificate part of what the signature
        // covers.
        dataobj = new DataObject() {
          Data = keyInfoClientCert.GetXml().SelectNodes("*"),
          Id = "ClientCertificate"
        };
        signedXml.AddObject(dataobj);
        reference = new Reference("#ClientCertificate");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(reference);
      }

      // Puts the RSA public key into KeyInfo. The parameterless CheckSignature used in
      // IsXmlSignatureValid reads its key from there.
      var key = new RSAKeyValue(rsa);
      var keyInfo = new KeyInfo();
      keyInfo.AddClause(key);
      signedXml.KeyInfo = keyInfo;
      // ComputeSignature must run before GetXml, which returns the finished Signature element. The
      // key can be disposed only after both calls.
      signedXml.ComputeSignature();
      XmlElement xmlDigitalSignature = signedXml.GetXml();
      rsa.Dispose();
      // The Id is set after signing. It lies on the Signature element, which the enveloped
      // transform excludes, so it is not covered by the digest. SelectSingleSignature(string)
      // finds signatures by this Id.
      xmlDigitalSignature.SetAttribute("Id", newId);
      doc.DocumentElement.AppendChild(xmlDigitalSignature);

      __wfgTraceMethod.TraceReturnValue(doc);
      return doc;
    }

    /// <summary>
    /// Verifies the digital signature of the current XmlDocument.
    /// </summary>
    /// <param name="id">Id of the signature to verify in the Signature list for the current XmlDocument.</param>
    /// <returns>True if the signature is valid</returns>
    public bool IsXmlSignatureValid(string id) {
      // An unknown id yields a null element, and the check then returns false instead of throwing.
      var xmlSignature = (XmlElement)this.SelectSingleSignature(id);
      return this.IsXmlSignatureValid(xmlSignature);
    }

    /// <summary>
    /// Verifies the digital signature of the current XmlDocument.
    /// </summary>
    /// <param name="index">Index of the signature to verify in the Signature list for the current XmlDocument.</param>
    /// <returns>True if the signature is valid.</returns>
    public bool IsXmlSignatureValid(int index) {
      TraceMethod __wfgTraceMethod = this.GetTrace("IsXmlSignatureValid", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(index), index)});
      __wfgTraceMethod.TraceEnter();
      // An index at or past the signature count yields null, and the result is false.
      var xmlSignature = (XmlElement)this.SelectSingleSignature(index);
      var retValue = this.IsXmlSignatureValid(xmlSignature);

      __wfgTraceMethod.TraceReturnValue(retValue);
      return retValue;
    }

    private bool IsXmlSignatureValid(XmlElement sigElt) {
      TraceMethod __wfgTraceMethod = this.GetTrace("IsXmlSignatureValid", new List<KeyValuePair<string, object>>() {
              new KeyValuePair<string, object>(nameof(sigElt), sigElt)});
      __wfgTraceMethod.TraceEnter();

      // Every signature is verified against the document with all signatures removed, which is
      // also what the three-argument overload of CreateNewXmlSignature signs.
      XmlDocument signableDoc = this.GetXmlWithoutSignature();

      if (sigElt == null) {
        __wfgTraceMethod.TraceReturnValue(false);
        return false;
      }

      var signedXml = new SignedXml(signableDoc);
      try {
        // A malformed Signature element counts as invalid rather than throwing to the caller.
        signedXml.LoadXml(sigElt);
      }
      catch (CryptographicException cex) {
        __wfgTraceMethod.TraceError(cex.Message);
        __wfgTraceMethod.TraceReturnValue(false);
        return false;
      }

      // Verifies with the public key carried in the signature's own KeyInfo.
      var retValue = signedXml.CheckSignature();
      __wfgTraceMethod.TraceReturnValue(retValue);
      return retValue;
    }

    /// <summary>
    /// Get the designed signed node from the "Signature list" for the current XmlDocument.
    /// </summary>
    /// <param name="id">Id of the signature to select in the Signature list for the current XmlDocument.</param>
    /// <returns>Signed XmlDocument. Return null if the signature is not found.</returns>
    public XmlNode SelectSingleSignature(string id) {
      TraceMethod __wfgTraceMethod = this.GetTrace("SelectSingleSignature", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(id), id)});
      __wfgTraceMethod.TraceEnter();
      var signatures = this.SelectSignatures();

      int i = 0;

      // Linear search, where the first match wins when Ids repeat. Elements without an Id compare
      // as null, so a null id returns the first signature that has no Id attribute.
      while (i < signatures.Count && signatures[i].Attributes["Id"]?.Value != id) {
        i++;
      }

      var retValue = i < signatures.Count ? signatures[i] : null;
      __wfgTraceMethod.TraceReturnValue(retValue);
      return retValue;
    }

    /// <summary>
    /// Get the designed signed node from the "Signature list" for the current XmlDocument.
    /// </summary>
    /// <param name="index">Index of the signature to select in the Signature list for the current XmlDocument.</param>
    /// <returns>Signed XmlDocument. Return null if the signature is not found.</returns>
    public XmlNode SelectSingleSignature(int index) {
      TraceMethod __wfgTraceMethod = this.GetTrace("SelectSingleSignature", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(index), index)});
      __wfgTraceMethod.TraceEnter();
      var signatures = this.SelectSignatures();
      // Returns null when index is at or past the end of the list.
      var retValue = index < signatures.Count ? signatures[index] : null;
      __wfgTraceMethod.TraceReturnValue(retValue);
      return retValue;
    }

    /// <summary>
    /// Get the Signature list for the current XmlDocument. The XmlNamespaceManager is set with the XmlDsig uri.
    /// </summary>
    /// <returns>XmlNodeList with all the Signature node.</returns>
    public XmlNodeList SelectSignatures() {
      TraceMethod __wfgTraceMethod = this.GetTrace("SelectSignatures", new List<KeyValuePair<string, object>>());
      __wfgTraceMethod.TraceEnter();
      var nsMgr = new XmlNamespaceManager(new NameTable());
      // The prefix is bound to the XML-DSig namespace, so only Signature elements in that
      // namespace are found, at any depth.
      nsMgr.AddNamespace("dsig", "http://www.w3.org/2000/09/xmldsig#");
      var retValue = this.xmlDoc.SelectNodes("//dsig:Signature", nsMgr);

      __wfgTraceMethod.TraceReturnValue(retValue);
      return retValue;
    }

    /// <summary>
    /// Get a clone of the current XmlDocument with all signatures removed.
    /// </summary>
    /// <returns>The current XmlDocument object without signatures.</returns>
    public XmlDocument GetXmlWithoutSignature() {
      TraceMethod __wfgTraceMethod = this.GetTrace("GetXmlWithoutSignature", new List<KeyValuePair<string, object>>());
      __wfgTraceMethod.TraceEnter();

      // this.xmlDoc is swapped to the clone so that SelectSignatures returns the clone's nodes,
      // which can then be removed from it. It is set back right after.
      XmlDocument original = this.xmlDoc;

      var cloneWithoutSignature = new XmlDocument();
      cloneWithoutSignature.LoadXml(original.OuterXml);
      this.xmlDoc = cloneWithoutSignature;

      foreach (XmlNode sig in this.SelectSignatures()) {
        // Only direct children of the root can be removed this way. A Signature nested deeper
        // makes RemoveChild throw ArgumentException.
        cloneWithoutSignature.DocumentElement.RemoveChild(sig);
      }

      this.xmlDoc = original;

      __wfgTraceMethod.TraceReturnValue(cloneWithoutSignature);
      return cloneWithoutSignature;
    }

    /// <summary>
    /// Gets an XmlDocument containing the signed data from the signature node.
    /// </summary>
    /// <param name="id">Id of the signature to select in the Signature list for the current XmlDocument.</param>
    /// <returns>An XmlDocument object with the signed data.</returns>
    public XmlDocument GetSignedXmlDataSet(string id) {
      TraceMethod __wfgTraceMethod = this.GetTrace("GetSignedXmlDataSet", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(id), id)});
      __wfgTraceMethod.TraceEnter();
      var sigElt = (XmlElement)this.SelectSingleSignature(id);
      var retValue = this.GetSignedXmlDataSet(sigElt);

      __wfgTraceMethod.TraceReturnValue(retValue);
      return retValue;
    }

    /// <summary>
    /// Gets an XmlDocument containing the signed data from the signature node.
    /// </summary>
    /// <param name="index">Index of the signature to select in the Signature list for the current XmlDocument.</param>
    /// <returns>An XmlDocument object with the signed data.</returns>
    public XmlDocument GetSignedXmlDataSet(int index) {
      TraceMethod __wfgTraceMethod = this.GetTrace("GetSignedXmlDataSet", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(index), index)});
      __wfgTraceMethod.TraceEnter();
      var sigElt = (XmlElement)this.SelectSingleSignature(index);
      var retValue = this.GetSignedXmlDataSet(sigElt);

      __wfgTraceMethod.TraceReturnValue(retValue);
      return retValue;
    }

    private XmlDocument GetSignedXmlDataSet(XmlElement sigElt) {
      TraceMethod __wfgTraceMethod = this.GetTrace("GetSignedXmlDataSet", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(sigElt), sigElt)});
      __wfgTraceMethod.TraceEnter();
      if (sigElt == null) {
        __wfgTraceMethod.TraceReturnValue(null);
        return null;
      }

      // No document is given; this SignedXml is used only to parse the element and to look up an
      // Id.
      var sig = new SignedXml();
      try {
        sig.LoadXml(sigElt);
      }
      catch (CryptographicException cex) {
        __wfgTraceMethod.TraceError(cex.Message);
        __wfgTraceMethod.TraceReturnValue(null);
        return null;
      }
      XmlDocument sigDoc = new XmlDocument();
      // A separate document holding only the signature, so the Id lookup searches only inside the
      // signature.
      sigDoc.LoadXml(sigElt.OuterXml);

      var doc = new XmlDocument();

      // The signed data is the signature's Object whose Id is the name of the signed root.
      XmlElement data = doc.CreateElement(this.xmlDoc.DocumentElement.Name);
      // The Object's Id must equal the current root's name. If no such element exists,
      // GetIdElement returns null and this line throws.
      data.InnerXml = sig.GetIdElement(sigDoc, this.xmlDoc.DocumentElement.Name).InnerXml;
      doc.AppendChild(data);

      __wfgTraceMethod.TraceReturnValue(doc);
      return doc;
    }
  }
}
