/*
 * Declares a synchronous SOAP client in which every method packs its arguments into an object
 * array, in declaration order, and passes that array with the operation name to
 * SoapHttpClientProtocol.Invoke. Invoke serializes a document/literal wrapped request, posts it
 * and deserializes the reply. Element zero of the returned array is the method's return value, and
 * it is cast to the declared type. Most operations take a connection string and return
 * ServerQueryResult; a few return SaveDocumentResult, SignDocumentsResult,
 * SqlConnectResultTransferObject, a string or a byte array. The class declares no fields besides
 * the namespace constant, so every call depends only on its arguments and on the base class
 * settings.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using KSCommon.EntityClasses;

namespace KSCommon.Services
{
    /// <summary>
    /// Клиентский прокси веб-сервиса KSSmartService (SOAP, document/literal).
    /// Адрес (Url) и время ожидания (Timeout) задает ServiceWrapper.
    /// </summary>
    [WebServiceBinding(Name = "KSSmartServiceSoap", Namespace = Ns)]
    public class KSSmartService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Пространство имен сервиса
        /// </summary>
        public const string Ns = "http://services.smartbudget.example/";

        /// <summary>
        /// The SOAPAction header is Ns plus the operation name. In Wrapped style the request and
        /// response elements are named after the operation in namespace Ns, and each argument
        /// travels as a child element named after its C# parameter, so renaming a parameter here,
        /// commanText included, changes the element the server receives.
        /// </summary>
        [SoapDocumentMethod(Ns + "ExecutePackedDataSet", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult ExecutePackedDataSet(string connectionString, string commanText)
        {
            // Invoke finds this method's SOAP metadata by the name string, so the string must stay
            // identical to the C# method name. The array must list the arguments in the order of
            // the signature, and index 0 of the result holds the deserialized return value.
            return (ServerQueryResult)Invoke("ExecutePackedDataSet", new object[] { connectionString, commanText })[0];
        }

        /// <summary>
        /// Under literal use a byte[] travels as base64 text, and the serializer decodes it back
        /// into bytes before the cast; like PrepareModules and PrepareTemplate, this call sends no
        /// connection string.
        /// </summary>
        [SoapDocumentMethod(Ns + "GetHash", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public byte[] GetHash(string fileName)
        {
            // A SOAP fault raised by the server surfaces from Invoke as a SoapException, and an
            // HTTP failure or timeout as a WebException, so no value is returned in those cases;
            // this holds for every method of the proxy.
            return (byte[])Invoke("GetHash", new object[] { fileName })[0];
        }

        [SoapDocumentMethod(Ns + "GetState", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetState(string connectionString, string command)
        {
            // Same argument shape as ExecutePackedDataSet; only the operation name sent to the
            // server differs.
            return (ServerQueryResult)Invoke("GetState", new object[] { connectionString, command })[0];
        }

        /// <summary>
        /// Unlike most operations this returns SaveDocumentResult. The two bool flags go in the
        /// order passSoftControl, then skipControl, and swapping them in the array would silently
        /// exchange their meaning, because both have the same type and the compiler cannot tell
        /// them apart.
        /// </summary>
        [SoapDocumentMethod(Ns + "SaveDocument", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public SaveDocumentResult SaveDocument(string connectionString, string objCode, string scripts, bool passSoftControl, bool skipControl)
        {
            return (SaveDocumentResult)Invoke("SaveDocument", new object[] { connectionString, objCode, scripts, passSoftControl, skipControl })[0];
        }

        [SoapDocumentMethod(Ns + "DeleteDocument", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult DeleteDocument(string connectionString, string objLink, string link, string deleteMethod)
        {
            return (ServerQueryResult)Invoke("DeleteDocument", new object[] { connectionString, objLink, link, deleteMethod })[0];
        }

        [SoapDocumentMethod(Ns + "DeleteDocuments", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult DeleteDocuments(string connectionString, string objLink, string[] links, string deleteMethod)
        {
            // Takes the links as an array, so several documents go in one request and one round
            // trip, with the same objLink and deleteMethod applied to all of them.
            return (ServerQueryResult)Invoke("DeleteDocuments", new object[] { connectionString, objLink, links, deleteMethod })[0];
        }

        [SoapDocumentMethod(Ns + "GetPrimaryDocument", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetPrimaryDocument(string connectionString, string docPath, bool useCompression)
        {
            // useCompression is only a flag sent to the server. The proxy itself neither
            // compresses nor decompresses anything, so any packed payload inside the returned
            // result has to be unpacked by the caller.
            return (ServerQueryResult)Invoke("GetPrimaryDocument", new object[] { connectionString, docPath, useCompression })[0];
        }

        [SoapDocumentMethod(Ns + "AddPrimaryDocument", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult AddPrimaryDocument(string connectionString, byte[] bytes, string fileName, bool usedCompression)
        {
            // The bytes are sent exactly as given. usedCompression only tells the server whether
            // they were packed beforehand, so the flag must agree with what was actually done to
            // the array.
            return (ServerQueryResult)Invoke("AddPrimaryDocument", new object[] { connectionString, bytes, fileName, usedCompression })[0];
        }

        [SoapDocumentMethod(Ns + "TestConnection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string TestConnection(string connectionString, bool testDBCOnnection)
        {
            // Returns a plain string rather than a result object. testDBCOnnection is sent under
            // that exact element name, so its spelling is part of the wire contract.
            return (string)Invoke("TestConnection", new object[] { connectionString, testDBCOnnection })[0];
        }

        [SoapDocumentMethod(Ns + "TestSqlConnection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public SqlConnectResultTransferObject TestSqlConnection(string connectionString)
        {
            // The cast succeeds because the serializer builds the return value from this method's
            // declared return type, SqlConnectResultTransferObject.
            return (SqlConnectResultTransferObject)Invoke("TestSqlConnection", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "PrepareModules", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult PrepareModules()
        {
            // The empty argument array matches the empty signature, so the request body holds only
            // the wrapper element for the operation.
            return (ServerQueryResult)Invoke("PrepareModules", new object[0])[0];
        }

        [SoapDocumentMethod(Ns + "PrepareTemplate", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult PrepareTemplate(string templName)
        {
            // Takes no connection string, so the request carries nothing but the template name.
            return (ServerQueryResult)Invoke("PrepareTemplate", new object[] { templName })[0];
        }

        [SoapDocumentMethod(Ns + "GetNavigatorTree", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetNavigatorTree(string connectionString)
        {
            // The whole tree comes back inside the ServerQueryResult, and the proxy passes it on
            // without inspecting it.
            return (ServerQueryResult)Invoke("GetNavigatorTree", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "GetToolbar", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetToolbar(string connectionString, string code, string visibility1, string visibility2, string nLink)
        {
            // Five strings of the same type are passed by position, so their order in the array is
            // all that keeps code, visibility1, visibility2 and nLink apart; the compiler would
            // not catch a swap.
            return (ServerQueryResult)Invoke("GetToolbar", new object[] { connectionString, code, visibility1, visibility2, nLink })[0];
        }

        [SoapDocumentMethod(Ns + "GetReportSettings", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetReportSettings(string connectionString, string gateLink, string repName, string user)
        {
            // gateLink, repName and user follow the connection string in that order; GetReportData
            // also takes gateLink, but near the end of its list.
            return (ServerQueryResult)Invoke("GetReportSettings", new object[] { connectionString, gateLink, repName, user })[0];
        }

        [SoapDocumentMethod(Ns + "GetNewReportSettings", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetNewReportSettings(string connectionString, string link, string variant, string user, string repCode)
        {
            return (ServerQueryResult)Invoke("GetNewReportSettings", new object[] { connectionString, link, variant, user, repCode })[0];
        }

        [SoapDocumentMethod(Ns + "GetNewReportVariant", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetNewReportVariant(string connectionString, string link, string variant, string user)
        {
            // Takes the same first four arguments as GetNewReportSettings, without repCode.
            return (ServerQueryResult)Invoke("GetNewReportVariant", new object[] { connectionString, link, variant, user })[0];
        }

        [SoapDocumentMethod(Ns + "GetReportData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetReportData(string userName, string connectionString, string repCode, string links, string pathTempl, string pathDbf, string nastr, string otbors, string repName, string tree, string currTree, string currGroup, string gateLink, string variant)
        {
            // The widest call: fourteen strings with userName first, ahead of connectionString,
            // unlike nearly every other operation. Anyone adding or reordering parameters must
            // keep the array and the signature in step, element by element.
            return (ServerQueryResult)Invoke("GetReportData", new object[] { userName, connectionString, repCode, links, pathTempl, pathDbf, nastr, otbors, repName, tree, currTree, currGroup, gateLink, variant })[0];
        }

        [SoapDocumentMethod(Ns + "GetDates", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDates(string connectionString)
        {
            // Like several calls below, this carries only the connection string, so the operation
            // name alone selects what the server returns.
            return (ServerQueryResult)Invoke("GetDates", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "GetDocumentSchema", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDocumentSchema(string connectionString, string objectCode)
        {
            return (ServerQueryResult)Invoke("GetDocumentSchema", new object[] { connectionString, objectCode })[0];
        }

        [SoapDocumentMethod(Ns + "GetObjectFields", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetObjectFields(string connectionString, string objectCode)
        {
            // Has exactly the same arguments as GetDocumentSchema; only the operation name in the
            // request differs.
            return (ServerQueryResult)Invoke("GetObjectFields", new object[] { connectionString, objectCode })[0];
        }

        [SoapDocumentMethod(Ns + "GetBKFields", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetBKFields(string connectionString)
        {
            return (ServerQueryResult)Invoke("GetBKFields", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "GetDocType", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDocType(string docCode, string connectionString)
        {
            // Here docCode comes before connectionString, the reverse of the usual order, and the
            // array mirrors that so each value lands in the element of its own name.
            return (ServerQueryResult)Invoke("GetDocType", new object[] { docCode, connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "GetDictionaryList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDictionaryList(string connectionString)
        {
            return (ServerQueryResult)Invoke("GetDictionaryList", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "GetDocumentsList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDocumentsList(string connectionString, string selectRecordsMethodSql)
        {
            // selectRecordsMethodSql is passed through as text; the proxy adds nothing to it
            // beyond the XML encoding the serializer applies.
            return (ServerQueryResult)Invoke("GetDocumentsList", new object[] { connectionString, selectRecordsMethodSql })[0];
        }

        [SoapDocumentMethod(Ns + "GetDocumentValues", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDocumentValues(string connectionString, string documentCode, string documentLink, bool initialMode, string[] links)
        {
            // Mixes scalar and array arguments. initialMode sits between documentLink and links,
            // and the array keeps it in that position.
            return (ServerQueryResult)Invoke("GetDocumentValues", new object[] { connectionString, documentCode, documentLink, initialMode, links })[0];
        }

        [SoapDocumentMethod(Ns + "SetDateTime", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult SetDateTime(string connectionString, string dateTime)
        {
            // dateTime is a string, so its format is whatever the caller builds, and it is sent
            // unchanged rather than as an xsd:dateTime value.
            return (ServerQueryResult)Invoke("SetDateTime", new object[] { connectionString, dateTime })[0];
        }

        [SoapDocumentMethod(Ns + "PrepareDictionary", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult PrepareDictionary(string connectionString, string dictionaryCode, string sField, string sFrom, string sWhere, string refDocCode)
        {
            // sField, sFrom and sWhere are sent as separate strings in that order, followed by
            // refDocCode; all six are positional strings.
            return (ServerQueryResult)Invoke("PrepareDictionary", new object[] { connectionString, dictionaryCode, sField, sFrom, sWhere, refDocCode })[0];
        }

        [SoapDocumentMethod(Ns + "GetCryptoSettings", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetCryptoSettings(string connectionString)
        {
            // Sends only the connection string; the settings that come back sit inside the
            // ServerQueryResult, which the proxy does not inspect.
            return (ServerQueryResult)Invoke("GetCryptoSettings", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "GetEodFileTxt", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetEodFileTxt(string connectionString, string docCode, string stringLinks)
        {
            return (ServerQueryResult)Invoke("GetEodFileTxt", new object[] { connectionString, docCode, stringLinks })[0];
        }

        [SoapDocumentMethod(Ns + "GetEodFileDbf", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetEodFileDbf(string connectionString, string docCode, string stringLinks)
        {
            // Takes exactly the arguments of GetEodFileTxt, so which of the two is called is the
            // only thing that picks the file variant requested.
            return (ServerQueryResult)Invoke("GetEodFileDbf", new object[] { connectionString, docCode, stringLinks })[0];
        }

        [SoapDocumentMethod(Ns + "GetEDEFormat", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetEDEFormat(string connectionString)
        {
            return (ServerQueryResult)Invoke("GetEDEFormat", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "EDEGetDocumentList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult EDEGetDocumentList(string connectionString, string script, string objectCode)
        {
            return (ServerQueryResult)Invoke("EDEGetDocumentList", new object[] { connectionString, script, objectCode })[0];
        }

        [SoapDocumentMethod(Ns + "EDESaveDocuments", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult EDESaveDocuments(string connectionString, string script, string objectCode)
        {
            // Same three arguments as EDEGetDocumentList in the same order; only the operation
            // name differs.
            return (ServerQueryResult)Invoke("EDESaveDocuments", new object[] { connectionString, script, objectCode })[0];
        }

        [SoapDocumentMethod(Ns + "GetSignaturesInfo", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetSignaturesInfo(string connectionString, string documentCode, string[] documentLinks)
        {
            return (ServerQueryResult)Invoke("GetSignaturesInfo", new object[] { connectionString, documentCode, documentLinks })[0];
        }

        [SoapDocumentMethod(Ns + "SetSignatures", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public SignDocumentsResult SetSignatures(string connectionString, string documentCode, string[] links, string[] signatures)
        {
            // Returns SignDocumentsResult. links and signatures are separate arrays, and the proxy
            // does not check that they have the same length, so any pairing by index is left to
            // the caller and the server.
            return (SignDocumentsResult)Invoke("SetSignatures", new object[] { connectionString, documentCode, links, signatures })[0];
        }

        [SoapDocumentMethod(Ns + "GetDocumentSettings", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDocumentSettings(string connectionString, string docCode)
        {
            return (ServerQueryResult)Invoke("GetDocumentSettings", new object[] { connectionString, docCode })[0];
        }

        [SoapDocumentMethod(Ns + "GetUserList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetUserList(string connectionString, bool getSelects)
        {
            // getSelects is the only bool here and goes second, sent as an xsd:boolean element.
            return (ServerQueryResult)Invoke("GetUserList", new object[] { connectionString, getSelects })[0];
        }

        [SoapDocumentMethod(Ns + "GetSettingsProperties", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetSettingsProperties(string connectionString, string docCode, string uid, string[] allUid)
        {
            return (ServerQueryResult)Invoke("GetSettingsProperties", new object[] { connectionString, docCode, uid, allUid })[0];
        }

        [SoapDocumentMethod(Ns + "SaveSimpleParamValue", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult SaveSimpleParamValue(string connectionString, string[] parametres, string propValue)
        {
            // parametres is sent before propValue, and the element names follow these parameter
            // spellings exactly.
            return (ServerQueryResult)Invoke("SaveSimpleParamValue", new object[] { connectionString, parametres, propValue })[0];
        }

        [SoapDocumentMethod(Ns + "GetReferData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetReferData(string connectionString, string[] parametres)
        {
            return (ServerQueryResult)Invoke("GetReferData", new object[] { connectionString, parametres })[0];
        }

        [SoapDocumentMethod(Ns + "SaveRefers", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult SaveRefers(string connectionString, string[] parametres, string dictName, string[] strValues, string[] checkedList, string displayValue)
        {
            // Sends three arrays (parametres, strValues, checkedList) mixed with two strings. Each
            // array becomes its own repeated element list under the wrapper, matched to its
            // parameter by name and position.
            return (ServerQueryResult)Invoke("SaveRefers", new object[] { connectionString, parametres, dictName, strValues, checkedList, displayValue })[0];
        }

        [SoapDocumentMethod(Ns + "ResetPropertyValue", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult ResetPropertyValue(string connString, string[] parametres)
        {
            // The first parameter is named connString here, so the element on the wire is
            // connString rather than connectionString.
            return (ServerQueryResult)Invoke("ResetPropertyValue", new object[] { connString, parametres })[0];
        }

        [SoapDocumentMethod(Ns + "ResetPropertyForAll", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult ResetPropertyForAll(string connString, string[] parametres)
        {
            // Same arguments and element names as ResetPropertyValue; only the operation name
            // differs.
            return (ServerQueryResult)Invoke("ResetPropertyForAll", new object[] { connString, parametres })[0];
        }

        [SoapDocumentMethod(Ns + "GetOperationData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetOperationData(string connectionString, string docCode, string propCode)
        {
            return (ServerQueryResult)Invoke("GetOperationData", new object[] { connectionString, docCode, propCode })[0];
        }

        [SoapDocumentMethod(Ns + "GetFmtData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetFmtData(string connectionString, string docCode, string propCode, string userId)
        {
            // Same as GetOperationData with userId added as a fourth string.
            return (ServerQueryResult)Invoke("GetFmtData", new object[] { connectionString, docCode, propCode, userId })[0];
        }

        [SoapDocumentMethod(Ns + "GetDocsSigns", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDocsSigns(string connectionString, string docCode, string[] links)
        {
            return (ServerQueryResult)Invoke("GetDocsSigns", new object[] { connectionString, docCode, links })[0];
        }

        [SoapDocumentMethod(Ns + "SetDocsSigns", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult SetDocsSigns(string connectionString, string docCode, string[] links, string[][] checks)
        {
            // checks is a jagged string array, serialized as an outer sequence of inner string
            // sequences; the proxy does not compare its length with links.
            return (ServerQueryResult)Invoke("SetDocsSigns", new object[] { connectionString, docCode, links, checks })[0];
        }

        [SoapDocumentMethod(Ns + "AutoSetDocsSigns", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult AutoSetDocsSigns(string connectionString, string[] links, bool modeUndo)
        {
            // Unlike GetDocsSigns and SetDocsSigns this takes no docCode; modeUndo is sent with
            // the links, and what it does is decided by the server.
            return (ServerQueryResult)Invoke("AutoSetDocsSigns", new object[] { connectionString, links, modeUndo })[0];
        }

        [SoapDocumentMethod(Ns + "ResetDocsSigns", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult ResetDocsSigns(string connectionString, string[] links)
        {
            // Takes the links alone, with no docCode and no mode flag, unlike the sign operations
            // next to it.
            return (ServerQueryResult)Invoke("ResetDocsSigns", new object[] { connectionString, links })[0];
        }

        [SoapDocumentMethod(Ns + "CreateReestrReport", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult CreateReestrReport(string connectionString, string[] links)
        {
            // Uses the same shape as ResetDocsSigns: a connection string and an array of links.
            return (ServerQueryResult)Invoke("CreateReestrReport", new object[] { connectionString, links })[0];
        }

        [SoapDocumentMethod(Ns + "GetDefaultAccount", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDefaultAccount(string connectionString)
        {
            return (ServerQueryResult)Invoke("GetDefaultAccount", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "SetDefaultAccount", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult SetDefaultAccount(string connectionString, string oldAccount, string newAccount)
        {
            // oldAccount and newAccount share a type and sit side by side, so only their order in
            // the array tells the server which is which.
            return (ServerQueryResult)Invoke("SetDefaultAccount", new object[] { connectionString, oldAccount, newAccount })[0];
        }

        [SoapDocumentMethod(Ns + "GetBksVersion", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetBksVersion(string connectionString)
        {
            return (ServerQueryResult)Invoke("GetBksVersion", new object[] { connectionString })[0];
        }

        [SoapDocumentMethod(Ns + "CheckDictionaryUpdates", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult CheckDictionaryUpdates(string connectionString, string dictVersion)
        {
            return (ServerQueryResult)Invoke("CheckDictionaryUpdates", new object[] { connectionString, dictVersion })[0];
        }

        [SoapDocumentMethod(Ns + "GetDictionaryUpdates", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetDictionaryUpdates(string connectionString, string dictCode, string dictVersion)
        {
            // Adds dictCode before dictVersion compared with CheckDictionaryUpdates, so the second
            // string shifts to third place in the array.
            return (ServerQueryResult)Invoke("GetDictionaryUpdates", new object[] { connectionString, dictCode, dictVersion })[0];
        }

        [SoapDocumentMethod(Ns + "SetAddAttr", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult SetAddAttr(string connectionString, string corrLink)
        {
            // Takes a single corrLink besides the connection string; the reply is returned without
            // inspection, as in every other call.
            return (ServerQueryResult)Invoke("SetAddAttr", new object[] { connectionString, corrLink })[0];
        }

        [SoapDocumentMethod(Ns + "SaveExecDoc", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult SaveExecDoc(string connectionString, string docCode, string query)
        {
            // query is passed as text along with docCode; the proxy adds nothing to it beyond XML
            // encoding.
            return (ServerQueryResult)Invoke("SaveExecDoc", new object[] { connectionString, docCode, query })[0];
        }

        [SoapDocumentMethod(Ns + "GetRospis", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ServerQueryResult GetRospis(string connectionString, string account, string date, string[] bkValues)
        {
            // bkValues is the only array and goes last, after account and date; both of those are
            // strings whose format the caller sets.
            return (ServerQueryResult)Invoke("GetRospis", new object[] { connectionString, account, date, bkValues })[0];
        }
    }
}
