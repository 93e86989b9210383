/*
 * Drives one report from settings to Excel output for the report form it is given.
 * getReportControls loads the report settings and the chosen variant into a ReportControls object,
 * which Draw hands to the form. ExecuteReport then starts a chain of background workers: getData
 * fetches the report data through ReportManager, getDataCompleted validates it and starts the DBF
 * export, and that export also syncs the template, modules and repmaker archives with the server
 * before bwCallExcl launches the Excel generator. The stages share reportData, dllError and a
 * single fmProgress window, which each completion handler closes before it starts the next stage.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Net;
using System.ComponentModel;

using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSCommon;

using Infragistics.Win.UltraWinGrid.ExcelExport;
using Infragistics.Win.UltraWinGrid;
using ICSharpCode.SharpZipLib.Zip;
using Allabex.Reports;
using Infragistics.Win.UltraWinToolbars;
using System.Runtime.InteropServices; 

using Infragistics.Win.Misc;

using Infragistics.Win.UltraWinTree;
using Infragistics.Win;
using VALSANO.Web.SmartBudget.KSBase;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Forms
{
    public class ReportClass
    {

        

        private string m_variant;   //переменная для варианта отчета
        private string m_link; //переменная для линка отчета
        private string m_squeryCode; //переменная для кода отч
        private string m_generator; //переменная для ген


        /// <summary>
        /// The settings DataSet from getReportSettingsList; getReportControls reads its "user"
        /// table and passes it to ReportControls.
        /// </summary>
        private DataSet m_reportSettings;
        private FormNewReport fnr;
        /// <summary>
        /// Set by getReportControls and replaced in ExecuteReport by the form's own rc. Draw does
        /// nothing while it is null.
        /// </summary>
        private ReportControls rc;

        private ToolBarManager m_toolBarManager;//менеджер тулбара
        /// <summary>
        /// Written by getData on a worker thread and read afterwards by getDataCompleted and
        /// bwGenDBF_DoWork, so the worker stages must run one after another.
        /// </summary>
        private DataSet reportData; //данные отчета
        /// <summary>
        /// One progress window shared by all stages. Each completion handler closes the current
        /// one, and the next stage opens a new one.
        /// </summary>
        private FormMessage fmProgress;

        private BackgroundWorker bwGetData; //отдельный поток получения данных
        private BackgroundWorker bwGenDBF; //отдельный поток генерации ДБФ
        private BackgroundWorker bwCallExcl;
        


        /// <summary>
        /// Set when the DBF stage catches InvalidOperationException. showErrNastr reads it to
        /// choose between the DLL message and the settings message.
        /// </summary>
        private bool dllError; 


#region CONSTRUCTOR

        /// <summary>
        /// Wires the three workers to their handlers in chain order. No worker is started here.
        /// </summary>
        public ReportClass(FormNewReport reportForm, string variant, string link, string squeryCode, string generator)
        {

            fnr = reportForm;

            // Keeps a gate link the form already has, and uses this link only when none is set.
            if (fnr.gateLink == null)
                fnr.gateLink = link;
            m_variant = variant;
            m_link = link;
            m_squeryCode = squeryCode;
            m_generator = generator;

            bwGetData = new BackgroundWorker();
            bwGetData.DoWork += new DoWorkEventHandler(getData);
            bwGetData.RunWorkerCompleted += new RunWorkerCompletedEventHandler(getDataCompleted);
            
            bwGenDBF = new BackgroundWorker();
            bwGenDBF.DoWork += new DoWorkEventHandler(bwGenDBF_DoWork);
            bwGenDBF.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwGenDBF_RunWorkerCompleted);

            bwCallExcl = new BackgroundWorker();
            bwCallExcl.DoWork += new DoWorkEventHandler(bwCallExcl_DoWork);
            bwCallExcl.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwCallExcl_RunWorkerCompleted);
        }

#endregion

#region PRIVATE_METHODS

        public void getToolBar()
        {
            ObjectManagerParams managerParams = new ObjectManagerParams();
            managerParams.connectionString = SmartClientSettings.ConnectionString;
            managerParams.fileName = Mapper.DirPath("TOOLBARS\\") + string.Format("toolbar_{0}.xml", m_squeryCode);
            managerParams.isDownloadForced = SmartClientSettings.ForceToolbar;
            managerParams.operationArguments = new string[] { 
                m_squeryCode, "1", "16"
            };
            m_toolBarManager = ToolBarManager.PrepareToolBarManager(m_squeryCode, false,"");
            ObjectManager objManager = ObjectManager.PrepareManager(m_toolBarManager);
            if (objManager == null)
            {
                return;
            }
            objManager.GetManagedWithProgress();
            this.fnr.BuildToolbar(this.m_toolBarManager);
        }
        

        /// <summary>
        /// Must run after getReportControls. If the settings could not be loaded, rc stays null and
        /// no dialog is shown.
        /// </summary>
        public void Draw()
        {
            if (rc == null)
                return; //настройки отчета не получены
            fnr.Draw(rc);
            fnr.ShowDialog();
        }

        /// <summary>
        /// Fills rc from server data. A null settings DataSet ends the method quietly, because
        /// getReportSettingsList has already shown a message.
        /// </summary>
        public void getReportControls()
        {
            string variant = m_variant;
            m_reportSettings = getReportSettingsList(m_link, variant,m_squeryCode); //Получение подготовленного XML отчета
            if (m_reportSettings == null)
                return; //настройки не получены, сообщение выведено
            DateManager dmClient = DateManager.GetDateManager();
            dmClient.GetData();
            // Takes the user link from the first row of the "user" table. An empty table would
            // throw here.
            string user = m_reportSettings.Tables["user"].Rows[0]["link"].ToString();
            fnr.user = user;
            rc = new ReportControls(m_reportSettings, user, dmClient.Begin.ToShortDateString(), dmClient.End.ToShortDateString(), dmClient.Current.ToShortDateString());
            rc.SetUserValue(m_reportSettings);
            // Variant choice: use the passed variant unless it is null or the literal string
            // "null". If that leaves no active variant, use the first entry of Variants().
            if (rc.UseVariant())
            {
                //выбираем нужный вариант отчета
                if ((variant != null) && (variant != "null"))
                {
                    rc.setActiveVariant(variant);
                }
                if (rc.getActiveVariant() == "")
                { //если активный вариант еще не выбран
                    Array variants = rc.Variants();
                    if (variants.Length > 0) //если есть варианты отчета
                    {
                        ReportVariant firstVariant = variants.GetValue(0) as ReportVariant; //берем первый вариант
                        if (firstVariant != null)
                        {
                            rc.setActiveVariant(firstVariant.Link()); //ставим активным вариантом первый в списке
                        }
                        else
                        {
                            ClientLogger.Error(String.Format("Ошибка при получении линка первого варианта отчета {0}", rc.Title()));
                        }
                    }
                } //и получаем данные настроек
                // Fetches the chosen variant's settings from the server and applies them over the
                // defaults already in rc. This runs even when no variant could be made active.
                DataSet ds = getReportVariant(rc.Link(), rc.getActiveVariant(), user); //получаем xml c настройками отчета
                rc.ApplyVariant(ds, user);
            }
        }

        /// <summary>
        /// The download is forced and cached under REPS as report_{link}.xml. It returns null, with
        /// a message to the user, when the manager yields no DataSet.
        /// </summary>
        public static DataSet getReportVariant(int link, string variant, string user)
        {
           DataSet ds = null;

           ObjectManagerParams managerParams = new ObjectManagerParams();
            managerParams.connectionString = SmartClientSettings.ConnectionString;
            managerParams.fileName = String.Format(@"{0}\report_{1}.xml", Mapper.DirPath("REPS"), link);
            managerParams.isDownloadForced = true;
            managerParams.operationArguments = new string[3];
            managerParams.operationArguments[0] = link.ToString();
            managerParams.operationArguments[1] = variant;
            managerParams.operationArguments[2] = user;

            VALSANO.Web.SmartBudget.Classes.NewReportManager reportManager = VALSANO.Web.SmartBudget.Classes.NewReportManager.GetReportManager(managerParams);
            ObjectManager objManager = ObjectManager.PrepareManager(reportManager);
            if (objManager != null)
            {
                ds = objManager.GetManagedObject() as DataSet;
                if (ds == null)
                {
                    MessageBox.Show("Печать возможна только при установленной связи с сервером!");
                }
            }
            return ds;
        }

        /// <summary>
        /// Like getReportVariant, but it sends four arguments, with the current user name and query
        /// code, and it also shows the message when no object manager could be prepared.
        /// </summary>
        private DataSet getReportSettingsList(string gateLink, string variant, string squeryCode)
        {
            DataSet ds = null;

            
            ObjectManagerParams managerParams = new ObjectManagerParams();
            managerParams.connectionString = SmartClientSettings.ConnectionString;
            managerParams.fileName = String.Format(@"{0}\report_{1}.xml", Mapper.DirPath("REPS"), gateLink);
            managerParams.isDownloadForced = true;
            managerParams.operationArguments = new string[4];
            managerParams.operationArguments[0] = gateLink;
            managerParams.operationArguments[1] = variant;
            managerParams.operationArguments[2] = SmartClientSettings.UserName;
            managerParams.operationArguments[3] = squeryCode;

            VALSANO.Web.SmartBudget.Classes.NewReportManager reportManager = VALSANO.Web.SmartBudget.Classes.NewReportManager.GetReportManager(managerParams);
            ObjectManager objManager = ObjectManager.PrepareManager(reportManager);
            if (objManager != null)
            {
                ds = objManager.GetManagedObject() as DataSet;
            }
            if (ds == null)
            {
                MessageBox.Show("Печать возможна только при установленной связи с сервером!");
            }
            return ds;
        }



        /// <summary>
        /// Runs only when every required selection has a value. Otherwise it lists the first
        /// missing one to the user and starts nothing.
        /// </summary>
        public void ExecuteReport()
        {

            string notChecked = fnr.getFirstRequiredNotChecked();

            if (notChecked == "")
            {
                fnr.saveControlValues();

                // Control values were just saved on the form, so the form's rc becomes the source
                // for createParams.
                rc = fnr.rc;

                ObjectManagerParams managerParams = createParams(rc);

                // The worker runs getData, and its completion continues the chain. The progress
                // window opened below is closed in getDataCompleted.
                bwGetData.RunWorkerAsync(managerParams);

                fmProgress = new FormMessage("Пожалуйста подождите...", "Идет получение данных...");
                fmProgress.Show();
            }//if check not complete
            else
            {
                MessageBox.Show(string.Format("Для формирования отчета необходимо выбрать элементы в отборе:\r\n {0}", notChecked));
            }
        }

        /// <summary>
        /// Packs the form state into the 14 arguments that
        /// ReportManager.GetFromWebServiceReportData passes in order. The layout is: user,
        /// connection, report code, blank, report path, blank, control args, selection args, title,
        /// null, tree list, grid data, gate link, variant.
        /// </summary>
        private ObjectManagerParams createParams(ReportControls rc)
        {

            #region serialize and zip user grid

            byte[] btData = null;

            // The form's group table is serialized and zipped. When it is absent, userGridData
            // ends up null rather than an empty string.
            if (fnr.groupTable != null)
            {

                MemoryStream ms = ObjectSerializer.Serialize(fnr.groupTable);

                btData = Zipper.Compress(ms);
            }

            string userGridData = "";

            if (btData != null)
            {
                // Writes each byte as a decimal number joined by commas. For example, bytes {31,
                // 139, 8} become "31,139,8" once the trailing comma is trimmed.
                foreach (byte bt in btData)
                {
                    userGridData += bt.ToString() + ",";
                }//foreach byte

                if (userGridData.Length > 0)
                    userGridData = userGridData.TrimEnd(new char[] { ',' });

            }
            else
            {
                userGridData = null;
            }
            #endregion



            // Builds "code=value;" pairs. Combo and option values become their 1-based position in
            // the comma-separated Source: with Source "A,B,C" and Value "B" this gives "code=2;".
            // A value that is not in the list adds nothing.
            string args = "";
            string selectionArgs = "";
            foreach (ReportCommonControl ctrl in rc.CommonControls())
            {
                switch (ctrl.ControlType().ToLower())
                {
                    case "combobox":
                        string[] comboItems = ctrl.Source().Split(new char[] { ',' });
                        for (int i = 0; i < comboItems.Length; i++)
                        {
                            if (comboItems[i] == ctrl.Value)
                            {
                                args += ctrl.Code() + "=" + (i + 1).ToString() + ";";
                            }

                        }
                        break;
                    case "checkbox":
                        // Only the exact text "Вкл." counts as checked and maps to 1. Any other
                        // value maps to 0.
                        if (ctrl.Value == "Вкл.")
                        {
                            args += ctrl.Code() + "=" + "1" + ";"; 
                        }
                        else
                        {
                            args += ctrl.Code() + "=" + "0" + ";"; 
                        }
                        break;
                    case "optiongroup":
                        string[] optionItems = ctrl.Source().Split(new char[] { ',' });
                        for (int i = 0; i < optionItems.Length; i++)
                        {
                            if (optionItems[i] == ctrl.Value)
                            {
                                args += ctrl.Code() + "=" + (i + 1).ToString() + ";";
                            }

                        }
                        break;

                    case "datebox":
                        args += ctrl.Code() + "=" + ctrl.Value + ";";
                        break;
                    // Any other control type has its value wrapped in doubled single quotes. For
                    // example, Value abc gives "code=''abc'';".
                    default : args += ctrl.Code() + "=''" + ctrl.Value + "'';";
                        break;
                }
            }

            foreach (ReportOtbor otbor in rc.Otbors())
            {
                // Each selection contributes its code and its SelectedLinks string as is.
                selectionArgs += otbor.Code() + "=" + otbor.SelectedLinks + ";";
            }
            string treeList = "";
            foreach (ReportTree tree in rc.Trees())
            {
                // When the selected name equals the tree's own name, LinkState is sent. Otherwise
                // the link of the selected node is sent.
                if (tree.SelectedName == tree.Name())
                {
                    treeList += tree.Code() + "=" + tree.LinkState + ";";
                }
                else
                {
                    treeList += tree.Code() + "=" + tree.SelectedLink + ";";
                }
            }
           

            ObjectManagerParams managerParams = new ObjectManagerParams();
            managerParams.connectionString = SmartClientSettings.ConnectionString;
            // The cache file is keyed by report code. Because the download is forced, the server
            // is queried on every run.
            managerParams.fileName = String.Format(@"{0}\report_data_{1}.xml", Mapper.DirPath("REPS"), rc.Code());
            managerParams.isDownloadForced = true;
            managerParams.operationArguments = new string[14];
            managerParams.operationArguments[0] = SmartClientSettings.UserName;
            managerParams.operationArguments[1] = SmartClientSettings.ConnectionString;
            managerParams.operationArguments[2] = rc.Code();
            managerParams.operationArguments[3] = "";
            managerParams.operationArguments[4] = Mapper.RepPath();
            managerParams.operationArguments[5] = "";
            managerParams.operationArguments[6] = args;
            managerParams.operationArguments[7] = selectionArgs;
            managerParams.operationArguments[8] = rc.Title();
            managerParams.operationArguments[9] = null;
            managerParams.operationArguments[10] = treeList;
            managerParams.operationArguments[11] = userGridData;
            managerParams.operationArguments[12] = fnr.gateLink;
            // Reports without variants send the literal string "null" here, which matches the
            // value getReportControls treats as no variant.
            if (rc.UseVariant())
            {
                managerParams.operationArguments[13] = rc.getActiveVariant();
            }
            else
            {
                managerParams.operationArguments[13] = "null";
            }
            return managerParams;
        }



#endregion 

#region EVENTS

        /// <summary>
        /// Runs on the worker thread. Any exception is logged and leaves reportData null, so the
        /// completion handler always sees either a DataSet or null.
        /// </summary>
        private void getData(object sender, DoWorkEventArgs e)
        {
            try
            {
                ObjectManagerParams managerParams = (ObjectManagerParams)e.Argument;
                VALSANO.Web.SmartBudget.Classes.ReportManager repManager = VALSANO.Web.SmartBudget.Classes.ReportManager.GetReportManager(
                    managerParams);
                ObjectManager objManager = ObjectManager.PrepareManager(repManager);
                if (objManager != null)
                {
                    this.reportData = objManager.GetManagedObject() as DataSet;
                }
                else
                {
                    this.reportData = null;
                }
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка получения данных отчета", ex);
                this.reportData = null;
            }
           
        }

        /// <summary>
        /// Validates in order: there must be at least one table, then rows in "data", then rows in
        /// "c_nastr". Each failure shows its own message and stops the chain. A missing "data" or
        /// "c_nastr" table would throw here.
        /// </summary>
        private void getDataCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            fmProgress.Close();
                    if ((reportData == null) || (reportData.Tables.Count == 0))
                    {
                        MessageBox.Show("Ошибка при получении данных от сервиса","Ошибка",MessageBoxButtons.OK,MessageBoxIcon.Error);
                    return;
                    }
                    else if (reportData.Tables["data"].Rows.Count == 0)
                    {
                       MessageBox.Show("Нет данных для печати", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.None);
                    return;
                    }
                    else if (reportData.Tables["c_nastr"].Rows.Count == 0)
                    {
                        MessageBox.Show("Не удалось получить настройки отчета", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return;
                    }
                    else
                    {
                        // Scans the settings rows for the last one whose "nastr" is "templName"
                        // and takes its "value".
                        Object templName = "";
                        foreach (DataRow dr in reportData.Tables["c_nastr"].Rows)
                        {
                            if (dr["nastr"].ToString().Trim() == "templName")
                            {
                                templName = dr["value"];
                            }
                        }

                        if (templName == DBNull.Value)
                        {
                            MessageBox.Show("Не удалось получить имя шаблона для печати", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return; //выходим с ошибкой
                        }

                       
                        // The index advances only when no column is removed, because removal
                        // shifts the next column into position i. Only the first table loses its
                        // Guid columns.
                        for (Int32 i = 0; i < reportData.Tables[0].Columns.Count; )
                        {
                            if (reportData.Tables[0].Columns[i].DataType == typeof(Guid))
                            {
                                reportData.Tables[0].Columns.Remove(reportData.Tables[0].Columns[i]);
                            }
                            else
                            {
                                i++;
                            }
                        }
                        // The DBF worker reads reportData directly, so no argument is passed.
                        bwGenDBF.RunWorkerAsync();
                        fmProgress = new FormMessage("Пожалуйста подождите...", "Идет выгрузка данных в формат ДБФ");
                        fmProgress.Show();
                        
                    }//else
          
        }//function



        private void bwGenDBF_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            fmProgress.Close();
            // The DoWork handler sets Result only on failure, to false. A null Result therefore
            // means success, and the Excel generator is started.
            if (e.Result == null)
            {
                            //вызов excel 
                            bwCallExcl.RunWorkerAsync();
                            fmProgress = new FormMessage("Пожалуйста подождите...", "Запускается генератор отчета в Excel");
                            fmProgress.Show();
                        }
                        else
                        {
                          showErrNastr();
                        }


        }

        /// <summary>
        /// Last stage. An exception from the Excel wrapper surfaces here as e.Error and is logged
        /// and shown.
        /// </summary>
        private void bwCallExcl_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            fmProgress.Close();
            if (e.Error != null)
            {
                ClientLogger.Error("Ошибка запуска генератора отчета в Excel", e.Error);
                MessageBox.Show("Не удалось запустить генератор отчета в Excel", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            

        }
#endregion

#region FUNCTION

        /// <summary>
        /// dllError selects which message is shown. Only the settings-error case is also logged
        /// here.
        /// </summary>
        private void showErrNastr()
        {
            if(dllError)
                MessageBox.Show("Неверно зарегистрирована dll печати", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
            {
                MessageBox.Show("Ошибка в полученных настройках отчета", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ClientLogger.Error("Ошибка в полученных настройках отчета");
            }

        }
#endregion

#region METHODS


        /// <summary>
        /// Opens the repmaker workbook with the ini file that generateIni wrote into the DBF path.
        /// </summary>
        void bwCallExcl_DoWork(object sender, DoWorkEventArgs e)
        {
            
                new ExcelWrapper(ExportDBF.pathTempl + @"\repmaker_h.xls", ExportDBF.pathDbf + @"\v_report.ini");
        }

        /// <summary>
        /// Exports the data to DBF and makes sure the template, the modules and repmaker are
        /// present locally and match the server. Download and unzip errors are logged or shown but
        /// do not set Result, so the chain continues. Only the early checks and the caught
        /// exceptions below mark failure.
        /// </summary>
        void bwGenDBF_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Requires at least two settings rows, because the template name is read from the
                // last row.
                if ((reportData != null) && (reportData.Tables["c_nastr"] != null) && (reportData.Tables["c_nastr"].Rows.Count > 1))
                {
                    // Takes the template name from column 1 of the last "c_nastr" row. This can
                    // differ from the "templName" row that getDataCompleted checked.
                    string templName = (reportData.Tables["c_nastr"].Rows[reportData.Tables["c_nastr"].Rows.Count - 1][1]).ToString();

                    // The name is joined into local file paths below, so anything that resolves
                    // outside the report folder is rejected before any file work.
                    if (!IsInsideRepPath(templName))
                    {
                        ClientLogger.Error(String.Format("Недопустимое имя шаблона {0}", templName));
                        e.Result = false;
                        return;
                    }

                    // Mode 1 keeps the tables whose names start with "data". If the server sent no
                    // "data1", the form's group table is copied in under that name.
                    DataSet ds = splitReportData(1, reportData);

                    if (ds.Tables["data1"] == null)
                    {
                        if (fnr.groupTable != null)
                        {
                            ds.Tables.Add(fnr.groupTable.Copy());
                            ds.Tables[1].TableName = "data1";
                        }
                    }
                    // Mode 2 keeps every other table, as settings for the exporter.
                    DataSet settings = splitReportData(2, reportData);

                    ExportDBF expDBF = new ExportDBF("",
                    "", "", ds, settings, "");
                    ClientLogger.Warn("Выгрузка ДБФ");
                    expDBF.export(); //выгружаем ДБФ 
                    // Must be set before generateIni, which receives it as the template folder.
                    // bwCallExcl_DoWork later reads it again.
                    ExportDBF.pathTempl = Mapper.RepPath();
                    expDBF.generateIni(templName, ExportDBF.pathTempl, ExportDBF.pathDbf);

                    // A service connection is required for the archive checks. Without one the
                    // stage fails after the DBF export has already run.
                    ServerGetResult result = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);

                    if (!result.Success)
                    {
                        e.Result = false;
                        return;
                    }

                    
                    // The archive is downloaded when there is no local copy, or when its hash
                    // differs from the server's. A matching local archive is reused.
                    if (!File.Exists(Mapper.RepPath() + "\\" + templName + ".zip"))
                    {
                        DownLoadRepFile(templName, result, "Ошибка при архивации шаблона на сервере",
                           String.Format("Ошибка при архивации шаблона({0}) на сервере", templName), "Ошибка при загрузке шаблона. ", 1);
                    }
                    else
                    {
                        byte[] hashLocaleRep = Misc.GetHashFromFile(Mapper.RepPath() + "\\" + templName + ".zip");
                        byte[] hashServerRep = result.Service.GetHash(templName + ".zip");
                        if (!Misc.HashEq(hashLocaleRep, hashServerRep))
                        {
                             DownLoadRepFile(templName, result, "Ошибка при архивации шаблона на сервере",
                            String.Format("Ошибка при архивации шаблона({0}) на сервере", templName), "Ошибка при загрузке шаблона. ", 1);
                        }
                    }

                   //получение шаблона
                    
                    try
                    {
                        // The old unpacked template is deleted first, so the unzip always produces
                        // a fresh copy from the current archive.
                        if (File.Exists(Mapper.RepPath() + "\\" + templName))
                        {
                            File.Delete(Mapper.RepPath() + "\\" + templName);
                        }
                        KSZipHandler.UnZip(Mapper.RepPath() + "\\" + templName + ".zip", Mapper.RepPath() + "\\" + templName);
                    }
                    catch (Exception ex)
                    {
                        ClientLogger.Error(String.Format("Ошибка при распаковке файла {0}", templName + ".zip"), ex);
                    }

                    
                    // Mode 2 asks the server to prepare the modules archive. The name "MODULES"
                    // fixes the download to MODULES.zip.
                    if (!File.Exists(Mapper.RepPath() + "\\" + "modules.zip"))
                    {
                         DownLoadRepFile("MODULES", result, "Ошибка при архивации модулей на сервере",
                            "Ошибка при архивации модулей на сервере", "Ошибка при загрузке модулей. ", 2);
                    }
                    else
                    {
                        byte[] hashLocaleRep = Misc.GetHashFromFile(Mapper.RepPath() + "\\" + "modules.zip");
                        byte[] hashServerRep = result.Service.GetHash("modules.zip");
                        if (!Misc.HashEq(hashLocaleRep, hashServerRep))
                        {
                            DownLoadRepFile("MODULES", result, "Ошибка при архивации модулей на сервере",
                           "Ошибка при архивации модулей на сервере", "Ошибка при загрузке модулей. ", 2);
                        }
                    }

                    //получение и распаковка модулей
                    try
                    {

                        // The whole MODULES folder is removed recursively, so files no longer in
                        // the archive do not remain after extraction.
                        if (System.IO.Directory.Exists(Mapper.RepPath() + "\\" + "MODULES"))
                        {
                            System.IO.Directory.Delete(Mapper.RepPath() + "\\" + "MODULES", true);
                        }


                        FastZip fastZip = new FastZip();
                        fastZip.CreateEmptyDirectories = true;

                        // An empty file filter is passed, and empty directories in the archive are
                        // recreated.
                        fastZip.ExtractZip(Mapper.RepPath() + "\\" + "modules.zip", Mapper.RepPath() + "\\" + "MODULES\\", "");
                    }
                    catch (Exception ex)
                    {
                        ClientLogger.Error("Ошибка при распаковке модулей", ex);

                    }

                    // The Excel generator workbook is synced the same way as the template.
                    string repMakerName = "repmaker_h.xls";
                    if (!File.Exists(Mapper.RepPath() + "\\" + repMakerName + ".zip"))
                    {
                        DownLoadRepFile(repMakerName, result, "Ошибка при архивации репмейкера на сервере",
                            String.Format("Ошибка при архивации репмейкера({0}) на сервере", repMakerName), "Ошибка при загрузке репмейкера. ", 1);
                    }
                    else
                    {
                        byte[] hashLocaleRep = Misc.GetHashFromFile(Mapper.RepPath() + "\\" + repMakerName + ".zip");
                        byte[] hashServerRep = result.Service.GetHash(repMakerName + ".zip");
                        if (!Misc.HashEq(hashLocaleRep, hashServerRep))
                        {
                            DownLoadRepFile(repMakerName, result, "Ошибка при архивации репмейкера на сервере",
                            String.Format("Ошибка при архивации репмейкера({0}) на сервере", repMakerName), "Ошибка при загрузке репмейкера. ", 1);
                        }
                    }

                    //получение repmaker
                    try
                    {
                        if (File.Exists(Mapper.RepPath() + "\\" + repMakerName))
                        {
                            File.Delete(Mapper.RepPath() + "\\" + repMakerName);
                        }

                        KSZipHandler.UnZip(Mapper.RepPath() + "\\" + repMakerName + ".zip", Mapper.RepPath() + "\\" + repMakerName);
                    }
                    catch (Exception ex)
                    {
                        ClientLogger.Error(String.Format("Ошибка при распаковке файла {0}", repMakerName + ".zip"), ex);
                    }
                }
                else
                {
                    // With too few settings rows the stage fails without touching any files.
                    e.Result = false;
                    return;
                }
            }
            catch (InvalidOperationException ex)
            {
                // This exception type is treated as a badly registered print DLL. The flag makes
                // showErrNastr report that case.
                ClientLogger.Error("Ошибка при печати документа. Незарегистрированна dll", ex);
                dllError = true;
                e.Result = false;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка при печати документа", ex);
                e.Result = false;
            }

        }
        /// <summary>
        /// Resolves both paths to absolute form and requires the result to lie strictly inside the
        /// report folder. With report folder C:\R, "t.xls" gives C:\R\t.xls, which is accepted.
        /// "..\t.xls" gives C:\t.xls, which is rejected. An empty name resolves to the folder
        /// itself and fails the length test.
        /// </summary>
        private static bool IsInsideRepPath(string name)
        {
            // Normalizing to exactly one trailing separator stops a sibling folder such as C:\R2
            // from passing the prefix test for C:\R.
            string basePath = Path.GetFullPath(Mapper.RepPath() + "\\").TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Mapper.RepPath() + "\\" + name);
            return fullPath.Length > basePath.Length
                && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Table names are matched case-insensitively on the "data" prefix, and tables are copied
        /// so the source DataSet keeps its own.
        /// </summary>
        private DataSet splitReportData(Int32 mode, DataSet data)
        {
            DataSet result = new DataSet();

            foreach (DataTable dt in data.Tables)
            {
                if (mode == 1)
                {
                    if (dt.TableName.ToLower().StartsWith("data"))
                    {
                        result.Tables.Add(dt.Copy());
                    }
                }
                else
                {
                    if (!dt.TableName.ToLower().StartsWith("data"))
                    {
                        result.Tables.Add(dt.Copy());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Mode 1 asks the server to prepare the named template, and any other mode prepares the
        /// modules. Only a successful prepare leads to a download into the report folder as
        /// name.zip.
        /// </summary>
        private static void DownLoadRepFile(String templName, ServerGetResult serverObject, String prepareError, String prepareLogError, String downloadError, Int32 mode)
        {
            ServerResult serverResult;
            if (mode == 1)
                serverResult = serverObject.Service.PrepareTemplate(templName);
            else
                serverResult = serverObject.Service.PrepareModules();
                if (serverResult.Success)
                 {

                    String localPath = Mapper.RepPath() + @"\" + templName + ".zip";
                    // The service URL is cut at its last '/' and "/TEMP/OUT/name.zip" is appended.
                    // For example, a/b/Service.asmx becomes a/b/TEMP/OUT/name.zip.
                    String downloadPath = serverObject.Service.Url.Substring(0, serverObject.Service.Url.LastIndexOf("/")) + "/TEMP/OUT/" + templName + ".zip";
                    try
                    {
                        // A failed download is both shown to the user and logged with the local
                        // path and the URL.
                        WebClient client = new WebClient();
                        client.DownloadFile(downloadPath,
                                localPath);
                    }

                    catch (Exception ex)
                    {
                        String error = String.Format(downloadError + "Локальный путь:{0}.URL:{1}", localPath, downloadPath);
                        MessageBox.Show(downloadError + serverResult.UserMessage, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        ClientLogger.Error(String.Format("{0} {1}", error, serverResult.LogMessage), ex);

                    }

                }
                 else
                 {
                     // A failed prepare shows the short message to the user and logs the longer
                     // one.
                     MessageBox.Show(prepareError, "Ошибка", MessageBoxButtons.OK,
                         MessageBoxIcon.Error);
                     ClientLogger.Error(prepareLogError);
                 }
               

          }


#endregion

   }//class
}
