/*
 * Loads plugin classes and images from assemblies in the application's startup folder. A plugin
 * call string of the form File.Class is split on dots: the first part names a .dll or .exe beside
 * the executable, and the second names a class in the VALSANO.Web.SmartBudget.Plugins namespace,
 * which is created and cast to IPluginInterface. Images are found as manifest resources by name
 * suffix, first in KSResources.dll, then in the plugin's own .dll or .exe or in the calling
 * assembly. Most failures are shown in a message box or logged and end in null or a built-in
 * warning image.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using VALSANO.Web.SmartBudget.KSPrimary;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Класс, связанные с загрузкой сборок и иконок
    /// </summary>
    public sealed class AssemblyHandler
    {
        /// <summary>
        /// Private constructor so the class is used only through its static members.
        /// </summary>
        private AssemblyHandler()
        {
        }

        /// <summary>
        /// Метод, возвращающий плагин по строке вызова
        /// </summary>
        /// <param name="callString">строка вызова плагина MyInterface.IPluginName</param>
        /// <returns>Интерфейс IPlugin</returns>
        public static IPluginInterface GetPluginInterface(string callString)
        {
            // An empty call string is logged, shown to the user, and null is returned.
            if(Misc.IsStringEmpty(callString))
            {
                ClientLogger.Error("Пустая строка вызова плагина");
                MessageBox.Show(String.Format("Cтрока вызова модуля неинициализирована"),
                                               "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // A string without a dot cannot name both a file and a class, so it is rejected here.
            if (callString.IndexOf('.') == -1)
            {
                ClientLogger.Error(String.Format("Неверная строка вызова плагина. {0}", callString));
                MessageBox.Show(string.Format("Некорректная строка вызова модуля [{0}]",callString),
                                               "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // Only the first two parts are used; for "Budget.Report.Extra" the file is Budget and
            // the class is Report, and the rest is ignored.
            string[] callParts = callString.Split(new char[] { '.' });

            IPluginInterface plugin = null;

            try
            {
                // The .dll is tried first and then the .exe; when both files exist, the .exe
                // result replaces the .dll one, even if the .exe load gives null.
                if (File.Exists(Application.StartupPath + @"\" + callParts[0] + ".dll"))
                {
                    plugin = GetPluginInterface(Application.StartupPath + @"\" + callParts[0] + ".dll",
                                                   callParts[1]);

                }
                if (File.Exists(Application.StartupPath + @"\" + callParts[0] + ".exe"))
                {
                    plugin = GetPluginInterface(Application.StartupPath + @"\" + callParts[0] + ".exe",
                                                   callParts[1]);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the two-argument overload, such as one thrown by the plugin's
                // constructor during CreateInstance, are logged and leave plugin as it was.
                ClientLogger.Error("Ошибка при загрузки плагина", ex);
            }

            return plugin;
        }

        /// <summary>
        /// Dashed line placed above and below the exception text in the message boxes below.
        /// </summary>
        private const string SPLITTER = "-----------------------------------------------";

        /// <summary>
        /// Метод, возвращающий плагин по названию файла и его имени
        /// </summary>
        /// <param name="pluginFile">Название плагина (для загрузки сборок C#)</param>
        /// <param name="pluginName">Имя плагина</param>
        /// <returns>Интерфейс плагина</returns>
        public static IPluginInterface GetPluginInterface(string pluginFile, string pluginName)
        {
            // Checked again because this public overload may be called directly with any path.
            if (!File.Exists(pluginFile))
            {
                MessageBox.Show(string.Format("Не удалось найти файл плагина {0}.", pluginFile));
                return null;
            }

            Assembly assembly;

            try
            {
                assembly = Assembly.LoadFrom(pluginFile);
            }
            catch (Exception ex)
            {
                // Format fields are {0} file, {1} newline, {2} dashes and {3} message, so the box
                // shows the file, a dashed line, the exception message and another dashed line,
                // each on its own line.
                MessageBox.Show(string.Format("Не удалось загрузить файл плагина {0}{1}{2}{1}{3}{1}{2}"
                    , pluginFile, Environment.NewLine, SPLITTER, ex.Message));
                return null;
            }

            if (assembly == null)
            {
                MessageBox.Show(string.Format("Ошибка загрузки файла плагина {0}.",
                                               pluginFile));
                return null;
            }

            Type interfaceType;

            try
            {
                // The class name is resolved only inside the VALSANO.Web.SmartBudget.Plugins
                // namespace.
                interfaceType = assembly.GetType(@"VALSANO.Web.SmartBudget.Plugins." + pluginName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Не удалось получить интерфейс плагина {0}{1}{2}{1}{3}{1}{2}"
                    , pluginName, Environment.NewLine, SPLITTER, ex.Message));
                return null;
            }

            // Assembly.GetType returns null rather than throwing when the class is absent, and
            // this branch reports that case with both the class name and the file name.
            if (interfaceType == null)
            {
                MessageBox.Show(string.Format("Не удалось получить интерфейс плагина {0} в {1}.",
                                               pluginName, pluginFile));
                return null;
            }

            // CreateInstance needs a parameterless constructor; the as-cast gives null when the
            // class does not implement IPluginInterface, which is handled next.
            IPluginInterface pluginInterface = Activator.CreateInstance(interfaceType) as IPluginInterface;

            if (pluginInterface == null)
            {
                MessageBox.Show(string.Format("Не удалось привести плагин {0} в {1} к базовому типу",
                                               pluginName, pluginFile));
                return null;
            }

            return pluginInterface;
        }

        /// <summary>
        /// Возвращает иконку для элемента управления
        /// </summary>
        /// <param name="ScriptToExecute">Кнопка и 
        /// сборку для которой нужно получить иконку (Параметр ToolScript)</param>
        /// <param name="toolIcon">Код иконки</param>
        /// <returns>Объект Image</returns>
        public static Image GetToolIcon(string ScriptToExecute, string toolIcon)
        {
            // Both the script and the icon code are required; if either is missing, only a warning
            // is logged and the warning image is returned.
            if (Misc.IsStringEmpty(ScriptToExecute) || Misc.IsStringEmpty(toolIcon))
            {
                ClientLogger.Warn(string.Format("Невозможно получить иконку кнопки. Не задан плагин для выполнения или код картинки. [{0}, {1}]",
                                             ScriptToExecute,toolIcon));
                return GetDefaultImage();
            }

            string scriptForAssembly;
            // A null script part from ExtractPluginArguments is treated as missing call
            // attributes.
            Utils.ExtractPluginArguments(ScriptToExecute, out scriptForAssembly);

            if (scriptForAssembly == null)
            {
                ClientLogger.Error(string.Format("Не заданы атрибуты вызова плагина {0}", ScriptToExecute));
                return GetDefaultImage();
            }

            string[] scriptParts = scriptForAssembly.Split(new char[] { '.' });

            // A script with no dot is looked up in the calling assembly, that is, the assembly
            // whose code called GetToolIcon.
            if (scriptParts.Length == 1) //текущая сборка
            {
                Image callingAssemblyIcon = KSBase.AssemblyHandler.GetIconFromAssembly(Assembly.GetCallingAssembly(), toolIcon);

                if (callingAssemblyIcon == null)
                    return GetDefaultImage();
                    
                return callingAssemblyIcon;
            }

            // Three or more parts, such as A.B.C, are rejected; exactly two parts means
            // File.Class.
            if (scriptParts.Length != 2) //формат полного имени сборки
            {
                ClientLogger.Error(string.Format("Неверный формат строки вызова плагина {0}", scriptForAssembly));
                return GetDefaultImage();
            }

            // Only the file part matters for icons; the class part is not used.
            string assemblyName = scriptParts[0];

            //Общие ресурсы
            Image resourcesImage = GetIconFromAssembly(string.Format(@"{0}\KSResources.dll", Application.StartupPath), toolIcon);

            // The shared KSResources.dll takes priority, so an icon with the same name there hides
            // the plugin's own icon.
            if (resourcesImage != null)
                return resourcesImage;

            //Ищем подходящую иконку в dll
            Image dllIconLarge = GetIconFromAssembly(string.Format(@"{0}{1}{2}.dll", Application.StartupPath, @"\", assemblyName), toolIcon);

            if (dllIconLarge != null)
                return dllIconLarge;

            //Ищем подходящую иконку в exe
            Image exeIconLarge = GetIconFromAssembly(string.Format(@"{0}{1}{2}.exe", Application.StartupPath, @"\", assemblyName), toolIcon);

            if (exeIconLarge != null)
                return exeIconLarge;

            ClientLogger.Error(string.Format("Не удалось найти иконку {0} для плагина {1}", toolIcon, ScriptToExecute));
            return GetDefaultImage();
        }

        /// <summary>
        /// Возвращает иконку из файла сборки, по коду иконки
        /// </summary>
        /// <param name="assemblyPath">Путь к сборке, из которой нужно получить иконку</param>
        /// <param name="toolIcon">Код иконки</param>
        /// <returns>объект Image</returns>
        private static Image GetIconFromAssembly(string assemblyPath, string toolIcon)
        {
            // A missing file gives null without logging, so the caller moves on to the next
            // candidate.
            if (!File.Exists(assemblyPath))
                return null;

            try
            {
                // LoadFrom loads the assembly into the process by path; load or read errors are
                // logged and turned into null.
                Assembly assembly = Assembly.LoadFrom(assemblyPath);
                return GetIconFromAssembly(assembly, toolIcon);
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Ошибка при получении иконки {0} из {1}", toolIcon, assemblyPath), ex);
                return null;
            }
        }

        /// <summary>
        /// Возвращает иконку из сборки, по коду иконки
        /// </summary>
        /// <param name="assembly">Сборка для которой нужно получить иконку</param>
        /// <param name="iconName">Код иконки</param>
        /// <returns>объект Image</returns>
        private static Image GetIconFromAssembly(Assembly assembly, string iconName)
        {
            // A null assembly or a blank icon code means no lookup is done.
            if ((assembly == null) || (iconName == null) || (iconName.Trim() == string.Empty))
                return null;

            string[] resources = assembly.GetManifestResourceNames();

            string iconFileName = iconName;

            // A code without a dot is lowercased with Russian culture rules and given a .gif
            // extension, so "Save" becomes "save.gif". A code that contains a dot is used as
            // given, with its case kept.
            if (!iconName.Contains("."))
                iconFileName = string.Format("{0}.gif", iconName.ToLower(new CultureInfo("ru-RU")));

            foreach (string resourceName in resources)
            {
                // Matching is by the suffix ".name", so the resource "KSBase.images.save.gif"
                // matches "save.gif". The first match in manifest order wins, and the comparison
                // is case-sensitive.
                if (resourceName.EndsWith(String.Format(@".{0}", iconFileName)))
                {
                    return Image.FromStream(assembly.GetManifestResourceStream(resourceName));
                }
            }

            return null;
        }

        /// <summary>
        /// Возвращает картинку из сборки по ее имени
        /// </summary>
        /// <param name="assembly">Сборка</param>
        /// <param name="imageName">Название картинки</param>
        /// <returns>Картинка объектом Image</returns>
        public static Image GetImageFromAssembly(Assembly assembly, string imageName)
        {
            // Unlike GetIconFromAssembly, this public method returns the warning image instead of
            // null for bad input or a missing image.
            if (assembly == null || string.IsNullOrEmpty(imageName))
            {
                ClientLogger.Error("Не инициализирована сборка или название картинки которую необходимо получить");
                return GetDefaultImage();
            }
            
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                // The image name is matched as given, with no extension or case change added.
                if (resourceName.EndsWith(String.Format(@".{0}", imageName)))
                {
                    return Image.FromStream(assembly.GetManifestResourceStream(resourceName));
                }
            }
            ClientLogger.Debug(string.Format("Запрашиваемая картинка [{0}] в сборке [{1}] не найдена", imageName, assembly.FullName));
            return GetDefaultImage();
        }

        /// <summary>
        /// Возвращает дефолтную картинку
        /// </summary>
        /// <returns>объект Image</returns>
        private static Image GetDefaultImage()
        {
            // The warning image is read from this assembly's own resources on each call, giving a
            // new Image object every time.
            return System.Drawing.Image.FromStream(
                Assembly.GetExecutingAssembly().GetManifestResourceStream("KSBase.images.toolbar.large.warning.png"), true);
        }

        public static Image GetImage(string imageName)
        {
            // Looks first in KSResources.dll and then in the assembly that called GetImage. Names
            // without a dot follow the .gif rule of GetIconFromAssembly, and null is returned when
            // neither assembly has the image.
            Image result = GetIconFromAssembly(string.Format(@"{0}\KSResources.dll", Application.StartupPath),imageName);
            if (result == null)
                return GetIconFromAssembly(Assembly.GetCallingAssembly(), imageName);
            return result;

        }
    }
}
