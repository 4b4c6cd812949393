/*
 * Looks up Amazon image URLs in an Azure table and turns hits into picture proposals. Single items
 * and whole albums are both delegated to a WrkAzureTableBase helper. Init configures that helper
 * with a table factory, the inherited CreatePictureProposal as its proposal callback, and this
 * worker's query cache type.
 */
using System;
using ALDATO.EcoSystem;
using Microsoft.WindowsAzure.Storage.Table;
using ALDATO.Data;
using Logging;
using ToolBox;

namespace ALDATO.Worker
{
    [WorkerAttribute(sGuid)]
    [CacheLocalAttribute(CacheType_TableQuery, 45)]
    [CacheAzureAttribute(CacheType_TableQuery, 45)]
    public class WrkAmazonImageFromAzureTable : WrkAmazonImageBase
    {
        #region ID/GUID/CacheTypes

        public const string sGuid = "{77DDC981-CBD1-4498-8B15-4124566D1EC3}";
        public static Guid ID
        {
            get
            {
                return new Guid(WrkAmazonImageFromAzureTable.sGuid);
            }
        }

        public const string CacheType_TableQuery = @"WrkAmazonImageFromAzureTable_TableQuery"; // Dim1: ArtistAndAlbum, Dim2: AmazonImageBase; Value: null, EmptyString or AmazonImageBase.

        #endregion

        public WrkAmazonImageFromAzureTable(IProcessWorker processWorker) : base(processWorker)
        {
        }

        /// <summary>
        /// Created only in Init; processing before Init would dereference null.
        /// </summary>
        WrkAzureTableBase<WrkAmazonImageFromAzureTable> _wrkAzureTableBase;

        protected override void Init()
        {
            // The table is passed as a factory delegate, so it is obtained when the helper calls
            // it, not during Init.
            this._wrkAzureTableBase = new WrkAzureTableBase<WrkAmazonImageFromAzureTable>(() =>
            {
                return SO.Table_AmazonUrlInfo(true);
            }, CreatePictureProposal, CacheType_TableQuery);
        }

        protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
        {
            return this._wrkAzureTableBase.Process(job, mediaItem, this.processWorker);
        }

        protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
        {
            // Album processing also names Amazon as the information source.
            return this._wrkAzureTableBase.ProcessAlbum(job, albumItem, this.processWorker, InfoSource.Amazon);
        }
    }
}
