/*
 * Gives the parent contact a random picture chosen by its gendercode. A value of 1 reads from the
 * Male subfolder of the configured path, and any other value reads from the Female subfolder. The
 * path is saved and restored as JSON through Configuration and InitConfiguration. Execute runs on
 * a worker thread and requires gendercode among the parent's columns. It writes the chosen file's
 * bytes into the contact's entityimage and, on success, returns the contact's id, logical name and
 * written columns. Failures go to the UI logger and leave the returned ReferenceData empty.
 */
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PluginContract;
using Plugins.ViewModel;
using Plugins.Views;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Plugins
{
    [PluginMetadata(typeof(UpdateContactPicture),
        "Update Contact Picture",
        "This plugin can update a contact picture")]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UpdateContactPicture : BasePlugin<UpdatePictureViewModel, UpdatePictureView>, IPlugin
    {
        /// <summary>
        /// Each instance has its own generator, which is used to pick one image from the selected
        /// folder.
        /// </summary>
        private Random random = new Random();
        #region Constructor
        /// <summary>
        /// MEF builds each instance through this constructor and supplies the container, repository
        /// and logger.
        /// </summary>
        [ImportingConstructor]
        public UpdateContactPicture(CompositionContainer compositionContainer,
            ICrmRepository crmRepository, IUILogger UILogger)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
            this.UILogger = UILogger;
            MinIterations = 1;
            MaxIterations = 1;
        }
        #endregion

        public string Configuration
        {
            get
            {
                try
                {
                    // With Path set to C:\Pics this yields {"Path":"C:\\Pics"}, the form
                    // InitConfiguration reads back.
                    return JsonConvert.SerializeObject(new { Path = ViewModel.Path });
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public void InitConfiguration(string configuration)
        {
            ViewModel.SetIPlugin(() => this);
            if (configuration != string.Empty)
            {
                ExpandoObjectConverter converter = new ExpandoObjectConverter();
                dynamic oldConfig = JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);
                // A non-string Path becomes null through as. Only an empty string keeps the view
                // model's current path, so a null still replaces it.
                string path = oldConfig.Path as string;
                if (path != string.Empty)
                    ViewModel.Path = path;
            }
        }

        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            // The parent reference, including its columns, is read before the worker thread
            // starts.
            ReferenceData referenceData = execLog.ParentReferenceData;
            return await Task.Run(() =>
            {
                ReferenceData entity = new ReferenceData();
                try
                { 
                    // Both checks sit inside the try, so a null client or Columns collection is
                    // logged instead of thrown. A parent without gendercode is left unchanged.
                    if (CrmRepository.CrmClient.IsReady && referenceData.Columns.ContainsKey("gendercode"))
                    {
                        // Get the path to a random .png or .jpg image
                        string gendercode = referenceData.Columns["gendercode"].Value.ToString();
                        string image = "";
                        if (gendercode == "1")
                        {
                            // Path.Combine("D:\Pics", "Male") gives D:\Pics\Male. If that folder
                            // does not exist, EnumerateFiles throws and the outer catch reports
                            // it.
                            var Images = Directory.EnumerateFiles(Path.Combine(ViewModel.Path, "Male"), "*.*", SearchOption.AllDirectories)
                                          .Where(s => s.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase));
                            // An empty folder makes Next(0) return 0, and indexing the empty array
                            // throws; the outer catch reports that error.
                            image = Images.ToArray()[random.Next(Images.ToArray().Length)];
                        }else
                        {
                            var Images = Directory.EnumerateFiles(Path.Combine(ViewModel.Path, "Female"), "*.*", SearchOption.AllDirectories)
                                                      .Where(s => s.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase));
                            image = Images.ToArray()[random.Next(Images.ToArray().Length)];
                        }

                        // Read image file
                        byte[] imageFileData = File.ReadAllBytes(image);

                        // Prepare values for update
                        Dictionary<string, CrmDataTypeWrapper> columns = new Dictionary<string, CrmDataTypeWrapper>();
                        string entityName = "contact";
                        CrmFieldType type = CrmFieldType.Raw;
                        columns.Add("entityimage", new CrmDataTypeWrapper(imageFileData, type));

                        // The inner try keeps update errors apart from folder and file errors, and
                        // each is logged in the same message format.
                        try
                        {
                            // Update contact picture
                            if (CrmRepository.CrmClient.UpdateEntity(entityName,
                                           // Guid ID field
                                           "contactid",
                                           referenceData.EntityId,
                                           columns))
                            {
                                // On success the result describes the written contact. A false
                                // return logs LastCrmError and leaves the result empty.
                                entity.EntityId = referenceData.EntityId;
                                entity.EntityLogicalName = entityName;
                                entity.Columns = columns;
                            }
                            else UILogger.ProgressMessage = $"Error: {CrmRepository.CrmClient.LastCrmError}";
                        }
                        catch (Exception ex)
                        {
                            UILogger.ProgressMessage = $"Exception: {ex.Message}";
                        }
                    }
                }
                catch (Exception ex)
                {
                    UILogger.ProgressMessage = $"Exception: {ex.Message}";
                }
                // The array always has one element, which is filled only after a successful
                // update.
                return new ReferenceData[] { entity };
            });
        }

        #region Filter
        #endregion
    }
}
