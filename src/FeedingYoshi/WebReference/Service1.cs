/*
 * Client proxy for a SOAP web service with one operation, Upload, which sends a file name and a
 * byte array and gets a bool back. Upload calls the service and waits; BeginUpload and EndUpload
 * split the same call into a start and a finish. Both paths go through SoapHttpClientProtocol,
 * which sends a document/literal wrapped request in which the byte array travels as base64.
 */
namespace FeedingYoshi.WebReference {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="Service1Soap", Namespace="http://tempuri.org/")]
    public class Service1 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public Service1() {
            // Each new instance points at this fixed endpoint, and callers can set Url to another
            // one before calling.
            this.Url = "http://uploads.example/yoshi/Uploader/Service1.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Upload", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool Upload(string filename, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] data) {
            object[] results = this.Invoke("Upload", new object[] {
                        filename,
                        data});
            // Invoke returns the response values in order, so element 0 is the service's bool
            // result. The cast throws if that element is null or is not a bool.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginUpload(string filename, byte[] data, System.AsyncCallback callback, object asyncState) {
            // Starts the same Upload request without waiting for it. The returned IAsyncResult
            // must later be passed to EndUpload to get the result.
            return this.BeginInvoke("Upload", new object[] {
                        filename,
                        data}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndUpload(System.IAsyncResult asyncResult) {
            // EndInvoke waits for the call that BeginUpload started to finish and then hands back
            // its response values.
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
    }
}
