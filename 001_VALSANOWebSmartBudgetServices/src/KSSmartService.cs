/*
 * Exposes the SmartBudget server operations as an ASMX SOAP service. Each WebMethod forwards its
 * arguments to a static method on a service class and returns that result, usually a
 * ServerQueryResult. The client supplies the connection string on every call, and this class has
 * no fields, so nothing is kept here between requests. The only work done here is mapping the
 * folders NEW_REP, TEMP/OUT and Settings to physical paths with Server.MapPath, choosing fixed
 * arguments, and unpacking positional string arrays. No method catches exceptions, so any
 * exception escaping a callee reaches the client as a SOAP fault.
 */
namespace VALSANO.Web.SmartBudget.Services
{
    using System;
    using System.Data;
    using System.Web;
    using System.Web.Services;
    using VALSANO.Web.SmartBudget.KSPrimary;

    /// <summary>
    /// Declaring WS-I Basic Profile 1.1 conformance means WebMethod names must stay unique. Adding
    /// an overload of an existing method breaks the service description.
    /// </summary>
    [WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1), WebService(Namespace="http://services.smartbudget.example/")]
    public class KSSmartService : WebService
    {
        /// <summary>
        /// Hands the connection string and command string to SqlCommon.ExecNonQuery. The callee
        /// name differs from this WebMethod's name, and nothing is bound or checked here.
        /// </summary>
        [WebMethod]
        public ServerQueryResult ExecuteNonQuery(string connectionString, string command)
        {
            return SqlCommon.ExecNonQuery(connectionString, command);
        }

        /// <summary>
        /// Same pass-through to SqlCommon. The parameter name commanText is part of the SOAP
        /// contract, so renaming it changes the message element clients send.
        /// </summary>
        [WebMethod]
        public ServerQueryResult ExecutePackedDataSet(string connectionString, string commanText)
        {
            return SqlCommon.ExecutePackedDataSet(connectionString, commanText);
        }

        /// <summary>
        /// Resolves TEMP\OUT against the current request's path. It passes fileName with that
        /// physical folder to ReportService.GetHash and returns the byte array as is; SOAP carries
        /// it base64-encoded.
        /// </summary>
        [WebMethod]
        public byte[] GetHash(string fileName)
        {
            return ReportService.GetHash(fileName, this.Server.MapPath(@"TEMP\OUT"));
        }

        /// <summary>
        /// StateService handles GetState here, and GetRospis and GetUserInfo further down. All
        /// three take the connection string first.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetState(string connectionString, string command)
        {
            return StateService.GetState(connectionString, command);
        }

        /// <summary>
        /// passSoftControl and skipControl are passed straight through. This method returns
        /// SaveDocumentResult rather than ServerQueryResult, so clients read a different result
        /// shape.
        /// </summary>
        [WebMethod]
        public SaveDocumentResult SaveDocument(string connectionString, string objCode, string scripts, bool passSoftControl, bool skipControl)
        {
            return DocumentService.SaveDocument(connectionString, objCode, scripts, passSoftControl, skipControl);
        }

        [WebMethod]
        public ServerQueryResult DeleteDocument(string connectionString, string objLink, string link, string deleteMethod)
        {
            return DocumentService.DeleteDocument(connectionString, objLink, link, deleteMethod);
        }

        /// <summary>
        /// Bulk variant of DeleteDocument that takes an array of links. The array, null included,
        /// goes to DocumentService without checks here.
        /// </summary>
        [WebMethod]
        public ServerQueryResult DeleteDocuments(string connectionString, string objLink, string[] links, string deleteMethod)
        {
            return DocumentService.DeleteDocuments(connectionString, objLink, links, deleteMethod);
        }


        [WebMethod]
        public ServerQueryResult GetPrimaryDocumentsList(string connectionString, string servicePath, string link)
        {
            return DocumentService.GetPrimaryDocumentsList(connectionString, servicePath, link);
        }

        /// <summary>
        /// useCompression, and usedCompression in AddPrimaryDocument, are only forwarded. This
        /// class neither compresses nor decompresses any bytes.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetPrimaryDocument(string connectionString, string docPath, bool useCompression)
        {
            return DocumentService.GetPrimaryDocument(connectionString, docPath, useCompression);
        }

        [WebMethod]
        public ServerQueryResult AddPrimaryDocument(string connectionString, byte[] bytes, string fileName, bool usedCompression)
        {
            return DocumentService.AddPrimaryDocument(connectionString, bytes, fileName, usedCompression);
        }

        /// <summary>
        /// links here is one string, unlike the string array of DeleteDocuments, and is handed over
        /// unparsed.
        /// </summary>
        [WebMethod]
        public ServerQueryResult RemovePrimaryDocuments(string connectionString, string servicePath, string docLink, string links)
        {
            return DocumentService.RemovePrimaryDocuments(connectionString, servicePath, docLink, links);
        }

        /// <summary>
        /// Argument order differs from most methods: code comes before connectionString, matching
        /// ReportService.GetUserSqueryAccess.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetUserSqueryAccess(string code, string connectionString, string userName)
        {
            return ReportService.GetUserSqueryAccess(code, connectionString, userName);
        }

        /// <summary>
        /// Wraps AuthorizationService.TestConnection, so the result is a KSS::-prefixed string
        /// rather than a ServerQueryResult. Both methods carry the Obsolete mark.
        /// </summary>
        [Obsolete("Метод сервиса напрямую не использовать, с клиента LoginManager.TestConnection")]
        [WebMethod]
        public string TestConnection(string connectionString, bool testDBCOnnection)
        {
            return AuthorizationService.TestConnection(connectionString, testDBCOnnection);
        }

        /// <summary>
        /// Returns the SqlConnectResultTransferObject built by AuthorizationService, whose Result
        /// field is SUCCESS, LOGIN FAILED or FAILED.
        /// </summary>
        [WebMethod]
        public SqlConnectResultTransferObject TestSqlConnection(string connectionString)
        {
            return AuthorizationService.TestSqlConnection(connectionString);
        }

        /// <summary>
        /// Takes no arguments. NEW_REP and TEMP/OUT are mapped against the current request's path
        /// and passed to ReportService in that order.
        /// </summary>
        [WebMethod]
        public ServerQueryResult PrepareModules()
        {
            return ReportService.PrepareModules(this.Server.MapPath(@"NEW_REP"), this.Server.MapPath(@"TEMP/OUT"));
        }

        /// <summary>
        /// Uses the same folder pair as PrepareModules, with the template name passed first.
        /// </summary>
        [WebMethod]
        public ServerQueryResult PrepareTemplate(string templName)
        {
            return ReportService.PrepareTemplate(templName, this.Server.MapPath(@"NEW_REP"), this.Server.MapPath(@"TEMP/OUT"));
        }

        [WebMethod]
        public ServerQueryResult GetNavigatorTree(string connectionString)
        {
            return NavigatorService.GetNavigatorTree(connectionString);
        }

        /// <summary>
        /// visibility1, visibility2 and nLink are passed through unchanged. The callee is spelled
        /// GetToolBar.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetToolbar(string connectionString, string code, string visibility1, string visibility2, string nLink)
        {
            return ToolbarService.GetToolBar(connectionString, code, visibility1, visibility2, nLink);
        }

        /// <summary>
        /// Uses ReportService, whereas GetNewReportSettings below goes to NewReportService. The two
        /// callees share a name but take different arguments.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetReportSettings(string connectionString, string gateLink, string repName, string user)
        {
            return ReportService.GetReportSettings(connectionString, gateLink, repName, user);
        }
        [WebMethod]
        public ServerQueryResult GetNewReportSettings(string connectionString, string link, string variant, string user, string repCode)
        {
            return NewReportService.GetReportSettings(connectionString, link, variant, user, repCode);
        }
        /// <summary>
        /// Reorders arguments: NewReportService.GetGroup takes connectionString last, after link,
        /// repNum and parent.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetGroup(string connectionString, string link, string repNum, string parent)
        {
            return Services.NewReportService.GetGroup(link, repNum, parent, connectionString);
        }

        [WebMethod]
        public ServerQueryResult GetNewReportVariant(string connectionString, string link, string variant, string user)
        {
            return Services.NewReportService.GetReportVariant(connectionString, link, variant, user);
        }

        /// <summary>
        /// Fourteen string arguments are forwarded positionally in the same order. Since all are
        /// strings, swapping two when editing either signature still compiles without error.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetReportData(string userName, string connectionString, string repCode, string links, string pathTempl, string pathDbf,
                                               string nastr, string otbors, string repName, string tree, string currTree, string currGroup, string gateLink, string variant)
        {
            return ReportService.GetReportData(userName, connectionString, repCode, links, pathTempl, pathDbf, nastr,
                 otbors, repName, tree, currTree, currGroup, gateLink, variant);
        }

        /// <summary>
        /// Name mismatch: the WebMethod GetDates maps to DateTimeService.GetDateTime. SetDateTime
        /// further down writes through the same service.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetDates(string connectionString)
        {
            return DateTimeService.GetDateTime(connectionString);
        }

        [WebMethod]
        public ServerQueryResult GetDocumentSchema(string connectionString, string objectCode)
        {
            return DocumentService.GetSchema(connectionString, objectCode);
        }
        
        [WebMethod]
        public ServerQueryResult GetObjectFields(string connectionString, string objectCode)
        {
            return DocumentService.GetObjectFields(connectionString, objectCode);
        }

        [WebMethod]
        public ServerQueryResult GetBKFields(string connectionString)
        {
            return DocumentService.GetBKFields(connectionString);
        }

        /// <summary>
        /// docCode comes before connectionString here, as ReportService.GetDocType expects.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetDocType(string docCode, string connectionString)
        {
            return ReportService.GetDocType(docCode, connectionString);
        }


        [WebMethod]
        public ServerQueryResult GetDictionaryList(string connectionString)
        {
            return DictionaryService.GetDictionaryList(connectionString);
        }

        /// <summary>
        /// selectRecordsMethodSql is passed as received, with no processing in this class.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetDocumentsList(string connectionString, string selectRecordsMethodSql)
        {
            return DocumentService.GetDocumentsList(connectionString, selectRecordsMethodSql);
        }


     
        /// <summary>
        /// initialMode and links are forwarded with the document code and link. The links array is
        /// not checked here.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetDocumentValues(string connectionString, string documentCode, string documentLink, bool initialMode, string[] links)
        {
            return DocumentService.GetDocumentValues(connectionString, documentCode, documentLink, initialMode, links);
        }


        [WebMethod]
        public ServerQueryResult SetDateTime(string connectionString, string dateTime)
        {
            return DateTimeService.SetDateTime(connectionString, dateTime);
        }

        /// <summary>
        /// The sField, sFrom and sWhere strings arrive separately and are passed on in that order,
        /// together with refDocCode.
        /// </summary>
        [WebMethod]
        public ServerQueryResult PrepareDictionary(string connectionString, string dictionaryCode, string sField, string sFrom, string sWhere, string refDocCode)
        {
            return DictionaryService.PrepareDictionary(connectionString, dictionaryCode, sField, sFrom, sWhere, refDocCode);
        }

        [WebMethod]
        public ServerQueryResult GetCryptoSettings(string connectionString)
        {
            return CryptoService.GetCryptoSettings(connectionString);
        }

        /// <summary>
        /// GetEodFileTxt and GetEodFileDbf share EDEService.GetFile and differ only in the format
        /// constant chosen here. stringLinks stays a single string.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetEodFileTxt(string connectionString, string docCode, string stringLinks)
        {
            return EDEService.GetFile(connectionString, docCode, stringLinks, EDEService.FormatTxt);
        }

        [WebMethod]
        public ServerQueryResult GetEodFileDbf(string connectionString, string docCode, string stringLinks)
        {
            return EDEService.GetFile(connectionString, docCode, stringLinks, EDEService.FormatDbf);
        }

        [WebMethod]
        public ServerQueryResult GetEDEFormat(string connectionString)
        {
            return EDEService.GetEDEFormat(connectionString);
        }       

        [WebMethod]
        public ServerQueryResult EDEGetDocumentList(string connectionString, string script, string objectCode)
        {
            return EDEService.EDEGetDocumentList(connectionString, script, objectCode);
        }

        [WebMethod]
        public ServerQueryResult EDESaveDocuments(string connectionString, string script, string objectCode)
        {
            return EDEService.EDESaveDocuments(connectionString, script, objectCode);
        }
        
        [WebMethod]
        public ServerQueryResult GetSignaturesInfo(string connectionString, string documentCode, string[] documentLinks)
        {
            return CryptoService.GetSignatures(connectionString, documentCode, documentLinks);
        }

        /// <summary>
        /// links and signatures are passed as two arrays whose lengths are not compared here. The
        /// result type is SignDocumentsResult.
        /// </summary>
        [WebMethod]
        public SignDocumentsResult SetSignatures(string connectionString, string documentCode, string[] links, string[] signatures)
        {
            return CryptoService.SetSignatures(connectionString, documentCode, links, signatures);
        }
        
        /// <summary>
        /// From here through ExportFmtPrim every method forwards to DocSettingsService, often under
        /// a different callee name.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetDocumentSettings(string connectionString, string docCode)
        {
            return DocSettingsService.GetDocumentSettings(connectionString, docCode);
        }

        [WebMethod]
        public ServerQueryResult GetUserList(string connectionString, bool getSelects)
        {
            return DocSettingsService.GetUserList(connectionString, getSelects);
        }

        /// <summary>
        /// Exposed as GetSettingsProperties but calls DocSettingsService.GetSubPropArr, passing the
        /// single uid and the full allUid list.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetSettingsProperties(string connectionString, string docCode, string uid, string[] allUid)
        {
            return DocSettingsService.GetSubPropArr(connectionString, docCode, uid, allUid);
        }

        /// <summary>
        /// The parametres array is forwarded whole. Unlike DeleteOperation below, no element is
        /// read here.
        /// </summary>
        [WebMethod]
        public ServerQueryResult SaveSimpleParamValue(string connectionString, string[] parametres, string propValue)
        {
            return DocSettingsService.SaveParamValue(connectionString, parametres, propValue);
        }

        [WebMethod]
        public ServerQueryResult GetReferData(string connectionString, string[] parametres)
        {
            return DocSettingsService.GetReferData(connectionString, parametres);
        }

        [WebMethod]
        public ServerQueryResult SaveRefers(string connectionString, string[] parametres, string dictName, string[] strValues, string[] checkedList, string displayValue)
        {
            return DocSettingsService.SaveRefers(connectionString, parametres, dictName, strValues, checkedList, displayValue);
        }

        [WebMethod]
        public ServerQueryResult GetPropertyDisplayValue(string connectionString, string[] parameters)
        {
            return DocSettingsService.GetPropertyValue(connectionString, parameters);
        }

        /// <summary>
        /// ResetPropertyValue and ResetPropertyForAll use connString, not connectionString, as the
        /// parameter name. Clients must send that element name in the SOAP message.
        /// </summary>
        [WebMethod]
        public ServerQueryResult ResetPropertyValue(string connString, string[] parametres)
        {
            return DocSettingsService.ResetProperty(connString, parametres);
        }

        [WebMethod]
        public ServerQueryResult ResetPropertyForAll(string connString, string[] parametres)
        {
            return DocSettingsService.ResetSubPropValueAll(connString, parametres);
        }

        [WebMethod]
        public ServerQueryResult GetOperationData(string connectionString, string docCode, string propCode)
        {
            return DocSettingsService.GetOperData(connectionString, docCode, propCode);
        }

        [WebMethod]
        public ServerQueryResult GetOperationValue(string connectionString, string[] callParams, string[] condValue)
        {
            return DocSettingsService.GetOperConditionValue(connectionString, callParams, condValue);
        }

        /// <summary>
        /// opData must hold at least two elements, because opData[0] and opData[1] become separate
        /// arguments. A shorter or null array throws here and reaches the client as a SOAP fault.
        /// </summary>
        [WebMethod]
        public ServerQueryResult DeleteOperation(string connectionString, string automatName, string docCode, string[] opData)
        {
            return DocSettingsService.OperDelete(connectionString, automatName, docCode, opData[0], opData[1]);
        }

        [WebMethod]
        public ServerQueryResult DeleteOperationItem(string connectionString, string iLink)
        {
            return DocSettingsService.ItemCascadeDelete(connectionString, iLink);
        }

        /// <summary>
        /// Same unpacking as DeleteOperation: opParams[0] and opParams[1] are required, and extra
        /// elements are ignored.
        /// </summary>
        [WebMethod]
        public ServerQueryResult InsertOperation(string connectionString, string autoId, string docId, string[] opParams)
        {
            return DocSettingsService.InsertOperation(connectionString, autoId, docId, opParams[0], opParams[1]);
        }

        [WebMethod]
        public ServerQueryResult GetConditionChecks(string connectionString, string docCode, string automatName, string link)
        {
            return DocSettingsService.GetConditionCheckedCodes(connectionString, docCode, automatName, link);
        }

        /// <summary>
        /// childObjects is passed as an array. UpdateFunction below takes an oid instead and no
        /// child list.
        /// </summary>
        [WebMethod]
        public ServerQueryResult InsertFunction(string connectionString, string funcType, string parentLink, string[] childObjects)
        {
            return DocSettingsService.FuncInsert(connectionString, funcType, parentLink, childObjects);
        }

        [WebMethod]
        public ServerQueryResult UpdateFunction(string connectionString, string oid, string funcType, string parentLink)
        {
            return DocSettingsService.FuncUpdate(connectionString, oid, funcType, parentLink);
        }

        /// <summary>
        /// condValues and checks are two arrays forwarded as is. UpdateCondition takes the same
        /// arrays plus an oid.
        /// </summary>
        [WebMethod]
        public ServerQueryResult InsertCondition(string connectionString, string[] condValues, string[] checks, string parentLink)
        {
            return DocSettingsService.CondInsert(connectionString, condValues, checks, parentLink);
        }

        [WebMethod]
        public ServerQueryResult UpdateCondition(string connectionString, string oid, string[] condValues, string[] checks, string parentLink)
        {
            return DocSettingsService.CondUpdate(connectionString, oid, condValues, checks, parentLink);
        }

        [WebMethod]
        public ServerQueryResult GenerateAutomat(string connectionString, string automatName, string documentCode)
        {
            return DocSettingsService.GenerateAutomatSql(connectionString, automatName, documentCode);
        }

        /// <summary>
        /// operLinks and allExport are forwarded together. Any interplay between them is decided
        /// inside DocSettingsService.ExportOperations.
        /// </summary>
        [WebMethod]
        public ServerQueryResult ExportAutomat(string connectionString, string automatName, string documentCode,
                                               string[] operLinks, bool allExport)
        {
            return DocSettingsService.ExportOperations(connectionString, automatName, documentCode, operLinks,
                                                       allExport);
        }

        /// <summary>
        /// importData is a single string, and replace is forwarded as given to
        /// DocSettingsService.ImportOperations.
        /// </summary>
        [WebMethod]
        public ServerQueryResult ImportAutomat(string connectionString, string automatName, string documentCode, string importData, bool replace)
        {
            return DocSettingsService.ImportOperations(connectionString, automatName, documentCode, importData, replace);
        }

        [WebMethod]
        public ServerQueryResult GetFmtData(string connectionString, string docCode, string propCode, string userId)
        {
            return DocSettingsService.GetFmtData(connectionString, docCode, propCode, userId);
        }

        /// <summary>
        /// Exposed as SaveFmtPrimQueryId but calls DocSettingsService.SetFmtQueryId.
        /// </summary>
        [WebMethod]
        public ServerQueryResult SaveFmtPrimQueryId(string connectionString, string docCode, string queryId, string userId)
        {
            return DocSettingsService.SetFmtQueryId(connectionString, docCode, queryId, userId);
        }

        /// <summary>
        /// fmtData needs at least three elements, because fmtData[0] through fmtData[2] become
        /// separate arguments between propCode and userId. A shorter array throws before the call.
        /// </summary>
        [WebMethod]
        public ServerQueryResult SetFmtData(string connectionString, string docCode, string propCode, string[] fmtData, string userId)
        {
            return DocSettingsService.SaveFmtPrim(connectionString, docCode, propCode, fmtData[0], fmtData[1], fmtData[2], userId);
        }

        [WebMethod]
        public ServerQueryResult ExportFmtPrim(string connectionString, string[] exportParams)
        {
            return DocSettingsService.ExportFmtPrim(connectionString, exportParams);
        }

        [WebMethod]
        public ServerQueryResult GetDocsSigns(string connectionString, string docCode, string[] links)
        {
            return DocumentService.GetDocsSigns(connectionString, docCode, links);
        }

        /// <summary>
        /// checks is a jagged array sent together with links. Neither its outer length nor its
        /// inner arrays are checked here.
        /// </summary>
        [WebMethod]
        public ServerQueryResult SetDocsSigns(string connectionString, string docCode, string[] links, string[][] checks)
        {
            return DocumentService.SetDocsSigns(connectionString, docCode, links, checks);
        }
        
        /// <summary>
        /// modeUndo is forwarded as given. AutoSetDocsSigns and ResetDocsSigns take only links,
        /// without a document code.
        /// </summary>
        [WebMethod]
        public ServerQueryResult AutoSetDocsSigns(string connectionString, string[] links, bool modeUndo)
        {
            return DocumentService.AutoSetDocsSigns(connectionString, links, modeUndo);
        }

        [WebMethod]
        public ServerQueryResult ResetDocsSigns(string connectionString, string[] links)
        {
            return DocumentService.ResetDocsSigns(connectionString, links);
        }

        [WebMethod]
        public ServerQueryResult GetBreakReasons(string connectionString, string[] links)
        {
            return DocumentService.GetBreakReasons(connectionString, links);
        }

        /// <summary>
        /// The stylesheet path is built by appending a backslash and ppregistry.xslt to the mapped
        /// Settings folder, which gives a Windows file path.
        /// </summary>
        [WebMethod]
        public ServerQueryResult CreateReestrReport(string connectionString, string[] links)
        {
            return ReportService.CreateReestrReport(connectionString, links, this.Server.MapPath(@"Settings") + "\\ppregistry.xslt");
        }

        [WebMethod]
        public ServerQueryResult GetDefaultAccount(string connectionString)
        {
            return PersonalAccountService.GetDefaultAccount(connectionString);
        }

        /// <summary>
        /// Both oldAccount and newAccount are forwarded; this layer does not compare them.
        /// </summary>
        [WebMethod]
        public ServerQueryResult SetDefaultAccount(string connectionString, string oldAccount, string newAccount)
        {
            return PersonalAccountService.SetDefaultAccount(connectionString, oldAccount, newAccount);
        }

        /// <summary>
        /// Handled by Utils rather than a service class, but returned in the same ServerQueryResult
        /// shape.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetBksVersion(string connectionString)
        {
            return Utils.GetBksVersion(connectionString);
        }

        /// <summary>
        /// Проверка на то, что нужно производить обновление списка вариантов расчета.            
        /// </summary>
        /// <param name="dictVersion">Версия данного списка.</param>
        [WebMethod]
        public ServerQueryResult CheckDictionaryUpdates(string connectionString, string dictVersion)
        {
            return DictionaryService.CheckDictionaryUpdates(connectionString, dictVersion);
        }

        /// <summary>
        /// Перелитие документа с обновленным списком вариантов расчета.                                    
        /// </summary>
        /// <param name="dictCode">Код списка вариантов расчета.</param>
        [WebMethod]
        public ServerQueryResult GetDictionaryUpdates(string connectionString, string dictCode, string dictVersion)
        {
            // Takes both the dictionary code and the version, while CheckDictionaryUpdates above
            // takes only the version.
            return DictionaryService.GetDictionaryUpdates(connectionString, dictCode, dictVersion);
        }
        
        /// <summary>
        /// Returns whatever DocumentService.IsUseSigning produces as a ServerQueryResult, not a
        /// bool.
        /// </summary>
        [WebMethod]
        public ServerQueryResult IsUseSigning(string connectionString)
        {
            return DocumentService.IsUseSigning(connectionString);
        }

        [WebMethod]
        public ServerQueryResult SetAddAttr(string connectionString, string corrLink)
        {            
            return DocumentService.SetAddAttr(connectionString, corrLink);
        }

        /// <summary>
        /// The query string comes from the client and is forwarded with docCode to
        /// DocumentService.SaveExecDoc.
        /// </summary>
        [WebMethod]
        public ServerQueryResult SaveExecDoc(string connectionString, string docCode, string query)
        {
            return DocumentService.SaveExecDoc(connectionString, docCode, query);            
        }

        /// <summary>
        /// bkValues is forwarded as an array along with account and date. Both of those stay
        /// strings for StateService to interpret.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetRospis(string connectionString, string account, string date, string[] bkValues)
        {
            return StateService.GetRospis(connectionString, account, date, bkValues);
        }

        [WebMethod]
        public ServerQueryResult GetUserInfo(string connectionString)
        {
            return StateService.GetUserInfo(connectionString);
        }

        /// <summary>
        /// nastrCode is passed to EDEService.GetReplaceSetting without checks.
        /// </summary>
        [WebMethod]
        public ServerQueryResult GetReplaceSetting(string connectionString, string nastrCode)
        {
            return EDEService.GetReplaceSetting(connectionString, nastrCode);
        }

    }


    /// <summary>
    /// Result of TestSqlConnection carried over SOAP. Public fields let the XML serializer write
    /// both values, while the internal constructor keeps creation of filled values inside this
    /// assembly.
    /// </summary>
    public struct SqlConnectResultTransferObject
    {
        internal SqlConnectResultTransferObject(string result, string errorMessage) 
        {
            Result = result;
            ErrorMessage = errorMessage;
        }
        /// <summary>
        /// Result holds SUCCESS, LOGIN FAILED or FAILED. ErrorMessage is empty on success and holds
        /// the exception message otherwise.
        /// </summary>
        public string Result;
        public string ErrorMessage;
    }
}
