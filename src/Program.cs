/*
 * Starts a tray-less notifier: it reads a three-line settings file from the temp folder, takes the
 * service base address from application settings, and asks a handler for a list of worker DLLs.
 * Each listed DLL is downloaded into a temp folder when it is missing or its file version differs,
 * and a types assembly is fetched once. MEF then composes the worker DLL into a MefContainer, its
 * worker is initialised with the service address, and a message loop keeps the process alive.
 * Every failure logs a numbered code, shows a message box and returns from Main, which ends the
 * process.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using NLog;
using Lorvinex.Ebdys.Client.Notifier.Properties;

namespace Lorvinex.Ebdys.Client.Notifier
{
    internal static class Program
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Kept in static fields so the catalog and container, and through them the composed
        /// worker, stay referenced for as long as Application.Run pumps messages.
        /// </summary>
        private static AggregateCatalog aggregateCatalog = null;
        private static CompositionContainer _container;

        /// <summary>
        /// WinForms message boxes and the message loop require the main thread to be
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The settings file sits in a subfolder of the user's temp path and must already
            // exist; its absence is the first abort case below.
            var localWorkerInfoFilePath = Path.Combine(Path.Combine(Path.GetTempPath(), "Ebdys"), "NotifierSettings.dat");
            // Download target for the worker DLLs and also the directory the MEF catalog scans, so
            // both steps depend on the same path.
            var localDllFolderPath = Path.Combine(Path.GetTempPath(), "EbysNotifier");
            var ashxUrl = string.Empty;
            var endpointUrl = string.Empty;
            var domainOrForms = string.Empty;
            try
            {
                #region WorkerInfo

                if (File.Exists(localWorkerInfoFilePath) == false)
                {
                    logger.Error("Main01");
                    MessageBox.Show("Ayarlar alınamadı. " +
                                    "Uygulamanın çalışması için bu bilgisayarda daha önce EBYS en az bir kere çalıştırılmış olmalıdır.",
                        "EBYS Notifier");
                    return;
                }

                var workerInfoItems = File.ReadAllLines(localWorkerInfoFilePath);
                if (workerInfoItems == null)
                {
                    logger.Error("Main02");
                    MessageBox.Show("Ayarlar doğru değil. " +
                                    "Uygulamanın çalışması için bu bilgisayarda daha önce EBYS en az bir kere çalıştırılmış olmalıdır.",
                        "EBYS Notifier");
                    return;
                }

                if (workerInfoItems.Count() != 3)
                {
                    logger.Error("Main03");
                    MessageBox.Show("Ayarlar eksik. " +
                                    "Uygulamanın çalışması için bu bilgisayarda daha önce EBYS en az bir kere çalıştırılmış olmalıdır.",
                        "EBYS Notifier");
                    return;
                }

                // The base URL is joined by plain string concatenation, so it must end with a
                // separator, e.g. "X/" becomes "X/Version.ashx".
                ashxUrl = workerInfoItems[0];
                //Daha önceden bu bilgi localdeki dosyadan alınıyordu değişiklik olduğu için tanımlanmışdır.
                endpointUrl = Settings.Default.ExternalServiceAddress;
                domainOrForms = workerInfoItems[2];

                if (string.IsNullOrWhiteSpace(ashxUrl))
                {
                    logger.Error("Main04");
                    MessageBox.Show("Ayarlar doğru değil. Ashx. " +
                                    "Uygulamanın çalışması için bu bilgisayarda daha önce EBYS en az bir kere çalıştırılmış olmalıdır.",
                        "EBYS Notifier");
                    return;
                }

                if (string.IsNullOrWhiteSpace(endpointUrl))
                {
                    logger.Error("Main05");
                    MessageBox.Show(
                        "Ayarlar doğru değil. EndpointUrl. " +
                        "Uygulamanın çalışması için bu bilgisayarda daha önce EBYS en az bir kere çalıştırılmış olmalıdır.",
                        "EBYS Notifier");
                    return;
                }

                if (string.IsNullOrWhiteSpace(domainOrForms))
                {
                    logger.Error("Main18");
                    MessageBox.Show(
                        "Ayarlar doğru değil. DomainOrForms. " +
                        "Uygulamanın çalışması için bu bilgisayarda daha önce EBYS en az bir kere çalıştırılmış olmalıdır.",
                        "EBYS Notifier");
                    return;
                }

                ashxUrl = ashxUrl + "Version.ashx";

                logger.Info("ashxUrl: " + ashxUrl);
                logger.Info("localDllFolderPath: " + localDllFolderPath);
                logger.Info("domainOrForms: " + domainOrForms);

                #endregion

                #region DllInfo

                // A single WebClient is reused for the list request and every file download in the
                // loop below.
                var webClient = new WebClient();
                string dllInfos = null;
                try
                {
                    dllInfos = webClient.DownloadString(ashxUrl + "?command=getNotifierDllNameAndVersionAndUrl");
                }
                catch (Exception ex)
                {
                    logger.ErrorException("Main06", ex);
                    MessageBox.Show("Uygulama bileşeni künyesi. Detay: " + ex.Message,
                        "EBYS Notifier");
                    return;
                }

                if (string.IsNullOrWhiteSpace(dllInfos))
                {
                    logger.Error("Main07");
                    MessageBox.Show("Uygulama bileşeni künyesi boş.",
                        "EBYS Notifier");
                    return;
                }

                // Entries are handled in order, and a malformed entry aborts startup even after
                // earlier entries were already downloaded.
                foreach (var dllInfo in dllInfos.Split('|'))
                {
                    logger.Info("dllInfo: " + dllInfo);
                    var parts = dllInfo.Split(',');

                    // Because the entry is split on every comma, a comma inside the name, version
                    // or URL produces more than three parts and the entry is rejected.
                    if (parts.Count() != 3)
                    {
                        logger.Error("Main08. dllInfo: " + dllInfo);
                        MessageBox.Show("Uygulama bileşeni künyesi yanlış.",
                            "EBYS Notifier");
                        return;
                    }

                    var dllName = parts[0];
                    var dllVersion = parts[1];
                    var dllUrl = parts[2];

                    if (string.IsNullOrWhiteSpace(dllName))
                    {
                        MessageBox.Show("Uygulama bileşeni künyesi yanlış Dll adı.",
                            "EBYS Notifier");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(dllVersion))
                    {
                        MessageBox.Show("Uygulama bileşeni künyesi yanlış Dll sürümü.",
                            "EBYS Notifier");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(dllUrl))
                    {
                        MessageBox.Show("Uygulama bileşeni künyesi yanlış Dll url.",
                            "EBYS Notifier");
                        return;
                    }

                    logger.Info("dllName: " + dllName);
                    logger.Info("dllVersion: " + dllVersion);
                    logger.Info("dllUrl: " + dllUrl);

                    // The local name keeps only the file name without its extension and appends
                    // ".dll", so a listed "W.zip" is stored as "W.dll" and any folder part in the
                    // name is dropped.
                    var localDllPath = Path.Combine(localDllFolderPath,
                        Path.GetFileNameWithoutExtension(dllName) + ".dll");

                    logger.Info("localDllPath: " + localDllPath);

                    try
                    {
                        // Runs for each entry, but the folder is only created the first time it is
                        // missing.
                        if (Directory.Exists(localDllFolderPath) == false)
                        {
                            Directory.CreateDirectory(localDllFolderPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.ErrorException("Main09", ex);
                        MessageBox.Show("Uygulama bileşeni klasörü açılamadı. Detay: " + ex.Message,
                            "EBYS Notifier");
                        return;
                    }

                    var downloadTheDll = false;
                    if (File.Exists(localDllPath))
                    {
                        FileVersionInfo localDllFileVersionInfo = null;
                        try
                        {
                            localDllFileVersionInfo = FileVersionInfo.GetVersionInfo(localDllPath);
                        }
                        catch (Exception ex)
                        {
                            logger.ErrorException("Main10", ex);
                            MessageBox.Show(
                                "Lokal uygulama bileşeni sürümü okunamadı. Detay: " + ex.Message,
                                "EBYS Notifier");
                            return;
                        }

                        if (localDllFileVersionInfo == null)
                        {
                            logger.Error("Main11");
                            MessageBox.Show(
                                "Lokal uygulama bileşeni sürümü okunamadı",
                                "EBYS Notifier");
                            return;
                        }

                        var localVersion = localDllFileVersionInfo.FileVersion;
                        logger.Info("localVersion: " + localVersion);

                        if (string.Equals(localVersion, dllVersion))
                        {
                            logger.Info("versions ok");
                        }
                        else
                        {
                            logger.Info("version old");
                            downloadTheDll = true;
                            // A failed delete is only logged; the download below still runs and
                            // tries to write over the same path, and its own catch aborts if that
                            // fails.
                            try
                            {
                                File.Delete(localDllPath);
                                logger.Info("local dll deleted");
                            }
                            catch (Exception ex)
                            {
                                logger.ErrorException("Main12", ex);
                            }
                        }
                    }
                    else
                    {
                        logger.Info("no local dll");
                        downloadTheDll = true;
                    }

                    if (downloadTheDll)
                    {
                        try
                        {
                            // The source URL is dllUrl concatenated with the listed name, so
                            // dllUrl must end with a separator.
                            webClient.DownloadFile(dllUrl + dllName, localDllPath);
                            logger.Info("dll downloaded");
                        }
                        catch (Exception ex)
                        {
                            logger.ErrorException("Main13", ex);
                            MessageBox.Show("Uygulama bileşeni indirilemedi. Detay: " + ex.Message,
                                "EBYS Notifier");
                            return;
                        }
                    }

                    // EBYS Client tarafından geçilen parametrelerden EbysNotifierInfo objesi dönüştürülmeye çalışıyordu ve hataya düşüyordu.
                    // Bu projede ilişkin Lorvinex.Ebdys.Client.Type dll'i olmadığı için dll'in zip'li halini indirip .dll uzantılı güncelliyorum.

                    var dllClientPath = Path.Combine(localDllFolderPath, "Lorvinex.Ebdys.Client.Types.dll");
                    // Checked on every entry, but once the file exists it is never downloaded
                    // again or version-checked; the zip is saved under the .dll name that the
                    // folder needs.
                    if (!File.Exists(dllClientPath))
                    {
                        try
                        {
                            logger.Info("main300  " + dllUrl + "Lorvinex.Ebdys.Client.Types.zip", dllClientPath);
                            webClient.DownloadFile(dllUrl + "Lorvinex.Ebdys.Client.Types.zip",
                                dllClientPath);
                            logger.Info("dll downloaded");
                        }
                        catch (Exception ex)
                        {
                            logger.ErrorException("Main50", ex);
                            MessageBox.Show("Uygulama bileşeni indirilemedi.Client Detay: " + ex.Message,
                                "EBYS Notifier");
                            return;
                        }
                    }
                }

                #endregion

                #region Compose

                try
                {
                    // The search pattern limits the catalog to that one file name, so only the
                    // worker assembly is scanned for exports; the other downloaded files are not
                    // catalogued.
                    aggregateCatalog = new AggregateCatalog(
                        new DirectoryCatalog(localDllFolderPath, "Lorvinex.Ebdys.Client.Notifier.Worker.dll")
                    );
                }
                catch (Exception ex)
                {
                    logger.ErrorException("Main14. localDllFolderPath:" + localDllFolderPath,
                        ex);
                    MessageBox.Show("Uygulama bileşeni kataloglanamadı. Detay: " + ex.Message,
                        "EBYS Notifier");
                    return;
                }

                var composition = new MefContainer();

                try
                {
                    // DisableSilentRejection makes parts with unsatisfiable imports raise
                    // composition errors here, instead of being dropped without notice.
                    _container = new CompositionContainer(aggregateCatalog,
                        CompositionOptions.DisableSilentRejection);
                    _container.ComposeParts();
                    // Fills the Import on the MefContainer from the catalog's IWorker export;
                    // failures land in the catch below.
                    _container.ComposeParts(composition);
                }
                catch (Exception ex)
                {
                    logger.ErrorException("Main15", ex);
                    MessageBox.Show("Uygulama bileşeni kompoze edilemedi. Detay: " + ex.Message,
                        "EBYS Notifier");
                    return;
                }

                // A final guard so that Init is never called on a missing worker.
                if (composition.Worker == null)
                {
                    logger.Error("Main16");
                    MessageBox.Show("Uygulama bileşeni değeri oluşturulamadı.",
                        "EBYS Notifier");
                    return;
                }

                #endregion

                // The service address is the configured base plus the service file name, joined by
                // concatenation, so the setting must end with a separator.
                composition.Worker.Init(endpointUrl + "NotificationService.svc",
                    domainOrForms);
                // Runs the message loop without a main form, so Main stays here until the loop is
                // exited, and the composed worker stays alive meanwhile.
                Application.Run();
            }
            catch (Exception ex)
            {
                // Catches anything the inner handlers do not, such as an exception thrown by Init.
                logger.ErrorException("Main17", ex);
                MessageBox.Show(
                    "Genel hata oluştu. Detay: " + ex.Message,
                    "EBYS Notifier");
                return;
            }
        }
    }
}
