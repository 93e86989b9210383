/*
 * Client-side helpers grouped by purpose. Plugins are run by parsing a call string into a class
 * reference and arguments, then loading the plugin through AssemblyHandler. The host's resolver
 * then supplies a value for each name in the plugin's CallParameters attribute. Link helpers pick
 * which document links an operation acts on and separate out negative links. The remaining helpers
 * unpack service data, copy row values, run background work, set tab order and handle temporary
 * files. Plugin and file errors are logged and shown in a message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Вспомогательные функции клиента: вызов плагинов, ссылки документов,
    /// распаковка данных сервиса, фоновые задачи, файлы
    /// </summary>
    public static class Utils
    {
        #region Plugins

        /// <summary>
        /// Вызывает плагин по строке вызова "Файл.Класс(аргументы)": параметры вызова -
        /// имена из атрибута [CallParameters] плагина, их значения дает обработчик хоста
        /// </summary>
        public static object ExecutePlugin(string callString, ArgumentResolverHandler argumentResolver, string pressedToolKey)
        {
            // A null scriptForAssembly happens only when the call string is empty per
            // Misc.IsStringEmpty, which is reported to the user and ends the call.
            string scriptForAssembly;
            string[] args = ExtractPluginArguments(callString, out scriptForAssembly);
            if (scriptForAssembly == null)
            {
                ClientLogger.Error(string.Format("Неверная строка вызова плагина [{0}]", callString));
                MessageBox.Show("Строка вызова модуля не задана.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            IPluginInterface plugin = AssemblyHandler.GetPluginInterface(scriptForAssembly);
            // With no plugin, nothing is run and null is returned without a further message here.
            if (plugin == null)
            {
                return null;
            }

            try
            {
                // A value is resolved for each declared name. Each time the resolver gets the
                // name, the pressed tool key and the whole parsed argument list, so mapping names
                // to arguments is up to it. A plugin without the attribute is executed with an
                // empty array.
                string[] names = GetCallParameterNames(plugin.GetType());
                object[] callParameters = new object[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    callParameters[i] = argumentResolver(names[i], pressedToolKey, args);
                }
                ClientLogger.Debug(string.Format("Вызов плагина [{0}]", callString));
                return plugin.Execute(callParameters);
            }
            catch (Exception e)
            {
                // Exceptions from the resolver and from the plugin both end up here. Null is
                // returned, as on every other failure path, so callers cannot tell a failure from
                // a plugin that itself returns null.
                ClientLogger.Error(string.Format("Ошибка выполнения плагина [{0}]", callString), e);
                MessageBox.Show(string.Format("Ошибка выполнения модуля. {0}", e.Message), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Разбирает строку вызова "Файл.Класс(арг1, 'арг, с запятыми', ...)": возвращает аргументы
        /// (запятая разделяет аргументы вне кавычек, кавычки снимаются), scriptForAssembly -
        /// "Файл.Класс" (null - строка вызова пуста)
        /// </summary>
        public static string[] ExtractPluginArguments(string script, out string scriptForAssembly)
        {
            // For example, "Rep.Plugin(1, 'a, b' , x)" gives scriptForAssembly "Rep.Plugin" and
            // the arguments "1", "a, b" and "x".
            scriptForAssembly = null;
            if (Misc.IsStringEmpty(script))
            {
                return new string[0];
            }

            int open = script.IndexOf('(');
            // Without '(' the whole trimmed string is the class reference and there are no
            // arguments.
            if (open < 0)
            {
                scriptForAssembly = script.Trim();
                return new string[0];
            }
            scriptForAssembly = script.Substring(0, open).Trim();

            int close = script.LastIndexOf(')');
            // Arguments end at the last ')', so inner parentheses stay in the text; with no ')'
            // after '(' the rest of the string is used.
            string argsText = close > open ? script.Substring(open + 1, close - open - 1) : script.Substring(open + 1);

            List<string> args = new List<string>();
            StringBuilder current = new StringBuilder();
            // quote holds the currently open quote character or '\0'. quoted marks that the
            // current argument used quotes, so it is added untrimmed and whitespace after the
            // closing quote is skipped.
            char quote = '\0';
            bool quoted = false;
            foreach (char c in argsText)
            {
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                    else
                        current.Append(c);
                }
                else if (c == '\'' || c == '"')
                {
                    // Blank text before an opening quote is dropped, but non-blank text stays, so
                    // x'y' gives "xy". A quote of the other kind inside quotes is kept as a plain
                    // character.
                    if (!quoted && current.ToString().Trim().Length == 0)
                        current.Length = 0;
                    quote = c;
                    quoted = true;
                }
                else if (c == ',')
                {
                    args.Add(quoted ? current.ToString() : current.ToString().Trim());
                    current.Length = 0;
                    quoted = false;
                }
                else if (!(quoted && char.IsWhiteSpace(c)))
                {
                    current.Append(c);
                }
            }
            // The last argument is added if there was any comma, quote or text: "P()" gives none,
            // "P(a,)" gives "a" and "", and "P('')" gives one empty argument.
            if (args.Count > 0 || quoted || current.ToString().Trim().Length > 0)
            {
                args.Add(quoted ? current.ToString() : current.ToString().Trim());
            }
            return args.ToArray();
        }

        private static string[] GetCallParameterNames(Type pluginType)
        {
            // Only a CallParameters attribute declared on the plugin type itself is read, not one
            // on a base class. Its list is split on commas with blank entries dropped, so "grid,
            // link,," yields grid and link.
            object[] attributes = pluginType.GetCustomAttributes(typeof(CallParametersAttribute), false);
            if (attributes.Length == 0)
            {
                return new string[0];
            }
            string methodParams = ((CallParametersAttribute)attributes[0]).methodParams ?? string.Empty;
            List<string> names = new List<string>();
            foreach (string name in methodParams.Split(','))
            {
                if (name.Trim().Length > 0)
                {
                    names.Add(name.Trim());
                }
            }
            return names.ToArray();
        }

        #endregion

        #region Links

        /// <summary>
        /// Документы для операции: отмеченные, а если отмеченных нет - текущий; null, если нет ни тех, ни другого
        /// </summary>
        public static string[] EvalLinks(string[] selectedLinks, string currentLink)
        {
            // Selected links are trimmed and empty ones dropped. The current link is used only
            // when none remain, and null rather than an empty array means there is nothing to act
            // on.
            List<string> links = new List<string>();
            if (selectedLinks != null)
            {
                foreach (string link in selectedLinks)
                {
                    if (!Misc.IsStringEmpty(link))
                    {
                        links.Add(link.Trim());
                    }
                }
            }
            if (links.Count == 0 && !Misc.IsStringEmpty(currentLink))
            {
                links.Add(currentLink.Trim());
            }
            return links.Count == 0 ? null : links.ToArray();
        }

        /// <summary>
        /// Есть ли среди ссылок отрицательные - документы, созданные локально и не сохраненные на сервере
        /// </summary>
        public static bool HasNegativeLinks(string[] links)
        {
            if (links == null)
            {
                return false;
            }
            foreach (string link in links)
            {
                if (IsNegativeLink(link))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ссылки без отрицательных (локальных документов)
        /// </summary>
        public static string[] FilterNegativeLinks(string[] links)
        {
            // Non-numeric and null entries are kept as they are, untrimmed; a null input gives an
            // empty array, unlike EvalLinks, which returns null.
            List<string> result = new List<string>();
            if (links != null)
            {
                foreach (string link in links)
                {
                    if (!IsNegativeLink(link))
                    {
                        result.Add(link);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Only text that parses as a long below zero counts as negative: " -3 " does, while null,
        /// "abc" and "0" do not.
        /// </summary>
        private static bool IsNegativeLink(string link)
        {
            long value;
            return link != null && long.TryParse(link.Trim(), out value) && value < 0;
        }

        #endregion

        #region Data

        /// <summary>
        /// Распаковывает данные сервиса: обратное серверному SerializeAndCompress
        /// (XML-сериализация, затем сжатие); пустые данные - default(T)
        /// </summary>
        public static T UnPackData<T>(byte[] data)
        {
            // Null or empty data gives default(T), which is null for reference types. Otherwise
            // the bytes are decompressed, deserialized as T and cast, and the cast throws if the
            // stored object is of another type.
            if (data == null || data.Length == 0)
            {
                return default(T);
            }
            return (T)ObjectSerializer.Deserialize(KSZipHandler.Decompress(data), typeof(T));
        }

        /// <summary>
        /// Копирует в строку-приемник значения перечисленных через запятую колонок
        /// </summary>
        public static void CopyRow(string columns, DataRow source, DataRow target)
        {
            if (Misc.IsStringEmpty(columns))
            {
                return;
            }
            // Names are trimmed, and a column missing from either table is skipped silently, so
            // the list may name columns that only one side has.
            foreach (string column in columns.Split(','))
            {
                string name = column.Trim();
                if (name.Length > 0 && source.Table.Columns.Contains(name) && target.Table.Columns.Contains(name))
                {
                    target[name] = source[name];
                }
            }
        }

        #endregion

        #region Work

        /// <summary>
        /// Запускает фоновую задачу
        /// </summary>
        public static void StartToWork(DoWorkEventHandler doWork, RunWorkerCompletedEventHandler completed, object argument)
        {
            // A new worker per call is never busy, so RunWorkerAsync cannot fail for that reason.
            // argument reaches doWork as e.Argument, and when started on the UI thread the
            // completed handler is raised back on it.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += doWork;
            worker.RunWorkerCompleted += completed;
            worker.RunWorkerAsync(argument);
        }

        /// <summary>
        /// Порядок обхода по Tab: сверху вниз, слева направо, во всех вложенных контейнерах
        /// </summary>
        public static void BuildTabOrder(Control container)
        {
            List<Control> controls = new List<Control>();
            foreach (Control control in container.Controls)
            {
                controls.Add(control);
            }
            // Controls sort by Top, then Left: B at top 10 left 5, A at 10 and 50, and C at 40 and
            // 0 get TabIndex 0, 1 and 2. Controls at identical positions have no guaranteed order,
            // because List.Sort is not stable.
            controls.Sort(delegate(Control a, Control b)
            {
                return a.Top != b.Top ? a.Top.CompareTo(b.Top) : a.Left.CompareTo(b.Left);
            });
            for (int i = 0; i < controls.Count; i++)
            {
                // TabIndex counts from 0 within each parent, and every child is recursed into,
                // including ones with no children of their own.
                controls[i].TabIndex = i;
                BuildTabOrder(controls[i]);
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// Суммарный размер файлов папки (со вложенными)
        /// </summary>
        public static long GetDirectorySize(string path)
        {
            long size = 0;
            // Files in all subfolders are summed; a missing folder throws to the caller, since
            // nothing here catches it.
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                size += new FileInfo(file).Length;
            }
            return size;
        }

        /// <summary>
        /// Уникальное имя файла во временной папке с именем и расширением данного файла
        /// </summary>
        public static string GetUniqueFileName(string fileName)
        {
            // For example, "report.xls" becomes report_, then 32 hex digits, then .xls in the temp
            // folder; only the name is built, no file is created.
            return Path.Combine(Path.GetTempPath(), string.Format("{0}_{1}{2}",
                Path.GetFileNameWithoutExtension(fileName), Guid.NewGuid().ToString("N"), Path.GetExtension(fileName)));
        }

        /// <summary>
        /// Открывает файл связанной с ним программой; при ошибке - сообщение errorText
        /// </summary>
        public static void ShowDocument(string errorText, string fileName)
        {
            try
            {
                // Process.Start with a file name opens it in the program associated with its type.
                // Any failure is logged and shown as errorText followed by the exception message.
                Process.Start(fileName);
            }
            catch (Exception e)
            {
                ClientLogger.Error(string.Format("Ошибка открытия файла [{0}]", fileName), e);
                MessageBox.Show(string.Format("{0} {1}", errorText, e.Message), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion
    }
}
