using LiteDB;

namespace FenreRel
{
    /// <summary>
    /// Abstract base class for managing cloud item operations with in-memory caching.
    /// Provides thread-safe access to cached data and LiteDB persistence.
    /// </summary>
    /// <typeparam name="T">The type of cloud item (must inherit from CloudItem)</typeparam>
    public abstract class CloudManager<T> where T : CloudItem
    {
        protected const string AppName = "FenreRel";
        protected const string DatabaseFileName = "cloudcache.db";

        /// <summary>
        /// In-memory cache of cloud items
        /// </summary>
        protected List<T> _cloudItems = new();

        /// <summary>
        /// Previously cached items, kept for diff comparison.
        /// </summary>
        protected List<T> _cloudItemsPrev = new();

        /// <summary>
        /// Cached trash items (deleted items from the cloud)
        /// </summary>
        protected List<T> _cloudTrash = new();

        /// <summary>
        /// Timestamp of when the last cache update occurred
        /// </summary>
        protected DateTime _latestScanTimestamp = DateTime.MinValue;

        /// <summary>
        /// Lock object for thread-safe access to cached items
        /// </summary>
        protected readonly object _itemsLock = new();

        /// <summary>
        /// API client for vault operations
        /// </summary>
        protected readonly ApiClient _vaultApiClient;

        /// <summary>
        /// Backing field tracking consecutive list fetch errors.
        /// </summary>
        private int _listErrorCount = 0;

        /// <summary>
        /// Backing field indicating whether the last list error was a client error.
        /// </summary>
        private bool _lastListErrorWasClientError = false;

        /// <summary>
        /// Gets the type name of the cloud item.
        /// </summary>
        protected abstract string ItemTypeName { get; }

        /// <summary>
        /// Gets the LiteDB collection name for current items.
        /// </summary>
        protected abstract string CurrentCollectionName { get; }

        /// <summary>
        /// Gets the LiteDB collection name for previous (diff baseline) items.
        /// </summary>
        protected abstract string PreviousCollectionName { get; }

        /// <summary>
        /// Gets the LiteDB collection name for trash items.
        /// </summary>
        protected abstract string TrashCollectionName { get; }

        /// <summary>
        /// Initializes a new instance of CloudManager with the specified API client.
        /// </summary>
        /// <param name="vaultApiClient">The API client for making requests</param>
        protected CloudManager(ApiClient vaultApiClient)
        {
            // A null client fails at construction time instead of at the first API call.
            this._vaultApiClient = vaultApiClient ?? throw new ArgumentNullException(nameof(vaultApiClient));
        }

        /// <summary>
        /// Lists cloud items from the API.
        /// </summary>
        /// <param name="forceRefresh">If true, bypasses cache and fetches fresh data from API</param>
        /// <param name="parentId">Optional parent ID to filter items by</param>
        /// <param name="cancellationToken">Optional cancellation token for cancellation support</param>
        /// <returns>List of cloud items from API or cache</returns>
        public abstract Task<List<T>> ListAsync(bool forceRefresh = false, string? parentId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Renames an item by its ID.
        /// </summary>
        /// <param name="itemId">The ID of the item to rename</param>
        /// <param name="newName">The new name for the item</param>
        /// <param name="cancellationToken">Optional cancellation token for cancellation support</param>
        public abstract Task<ApiResponse<bool>> RenameAsync(string itemId, string newName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Restores an item by its ID.
        /// </summary>
        /// <param name="itemId">The ID of the item to restore</param>
        /// <param name="cancellationToken">Optional cancellation token for cancellation support</param>
        public abstract Task<ApiResponse<bool>> RestoreByIdAsync(string itemId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the name property from a cloud item of type T.
        /// </summary>
        /// <param name="item">The cloud item to get the name from</param>
        /// <returns>The name of the cloud item</returns>
        protected abstract string GetItemName(T item);

        /// <summary>
        /// Gets the full path for a specific cloud item.
        /// </summary>
        /// <param name="item">The cloud item to get the path for</param>
        /// <returns>The full path to the cloud item</returns>
        public abstract string GetFullPath(T item);

        /// <summary>
        /// Gets the application data folder path for the current local user.
        /// Creates the directory if it doesn't exist.
        /// </summary>
        protected static string AppDataFolderPath
        {
            get
            {
                var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appFolderPath = Path.Combine(localAppDataPath, AppName);

                // Each time the path is read, the folder is created if it is missing. Anything
                // that builds DatabasePath can therefore create the folder, even a read.
                if (!Directory.Exists(appFolderPath))
                {
                    Directory.CreateDirectory(appFolderPath);
                }

                return appFolderPath;
            }
        }

        /// <summary>
        /// Gets the number of items currently in cache
        /// </summary>
        public int Count
        {
            get
            {
                lock (this._itemsLock)
                {
                    return this._cloudItems.Count;
                }
            }
        }

        /// <summary>
        /// Gets the LiteDB database file path.
        /// </summary>
        protected static string DatabasePath => Path.Combine(AppDataFolderPath, DatabaseFileName);

        /// <summary>
        /// Gets the timestamp of the latest cloud cache update
        /// </summary>
        public DateTime LatestScanTimestamp
        {
            get
            {
                lock (this._itemsLock)
                {
                    return this._latestScanTimestamp;
                }
            }
        }

        /// <summary>
        /// Gets the number of consecutive list fetch errors.
        /// </summary>
        public int ListErrorCount
        {
            // These accessors take no lock, unlike the cache accessors. Concurrent increments
            // through the setter are not atomic.
            get => this._listErrorCount;
            set => this._listErrorCount = value;
        }

        /// <summary>
        /// Gets whether the last list error was a client error (non-transient).
        /// </summary>
        public bool LastListErrorWasClientError
        {
            get => this._lastListErrorWasClientError;
            set => this._lastListErrorWasClientError = value;
        }

        /// <summary>
        /// Resets the list error count and last error type to their default state.
        /// </summary>
        public void ResetListErrorCount()
        {
            // This resets both fields together, so after a reset the error type does not describe
            // an error from an earlier run.
            this._listErrorCount = 0;
            this._lastListErrorWasClientError = false;
        }

        /// <summary>
        /// Adds or updates an item in the cache
        /// </summary>
        /// <param name="item">The cloud item to add or update in cache</param>
        public virtual void AddOrUpdate(T item)
        {
            // GetItemName is called outside the lock, so it must not depend on cache state.
            ActivityLog.LogDebug($"CloudManager<{this.ItemTypeName}>.AddOrUpdate: Starting add/update for '{this.GetItemName(item)}'");

            lock (this._itemsLock)
            {
                this.AddOrUpdateNoLock(item);
            }

            ActivityLog.LogDebug($"CloudManager<{this.ItemTypeName}>.AddOrUpdate: Successfully added/updated '{this.GetItemName(item)}' in cache");
        }

        /// <summary>
        /// Protected method that provides AddOrUpdate functionality
        /// without taking the lock. Must be called while holding _itemsLock.
        /// </summary>
        /// <param name="item">The cloud item to add or update in cache</param>
        /// <returns>True if an existing item was found and removed (update case), false if no previous item existed (add case)</returns>
        protected bool AddOrUpdateNoLock(T item)
        {
            // Remove any existing item with same ID, then add the updated version
            var removedCount = this._cloudItems.RemoveAll(i =>
                i.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase));

            // The item is added at the end of the list, so an update moves that item to the end.
            this._cloudItems.Add(item);

            return removedCount > 0; // true if existing item was updated
        }

        /// <summary>
        /// Clears all items from the cache
        /// </summary>
        public virtual void ClearCache()
        {
            // Memory is cleared first, under the lock, and the database is cleared afterwards. If
            // the database step fails, memory is already empty but the file still holds the old
            // data, which a later load would bring back.
            lock (this._itemsLock)
            {
                this._cloudItems.Clear();
                this._cloudItemsPrev.Clear();
                this._cloudTrash.Clear();
                this._latestScanTimestamp = DateTime.MinValue;
                // The error state is reset as part of the clear, so after ClearCache no error
                // count is left over from before.
                this.ResetListErrorCount();
            }

            try
            {
                using var db = new LiteDatabase(DatabasePath);
                db.GetCollection<T>(this.CurrentCollectionName).DeleteAll();
                db.GetCollection<T>(this.PreviousCollectionName).DeleteAll();
                db.GetCollection<T>(this.TrashCollectionName).DeleteAll();
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug("Error clearing database - " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the database file so that the next run starts with a fresh, empty database.
        /// Cached items are fetched from the server again afterwards.
        /// </summary>
        public static void ClearDatabase()
        {
            // This deletes the whole file, which is shared by every CloudManager subclass because
            // the path is static and fixed. The in-memory sets of live instances are not cleared.
            try
            {
                // A missing file counts as success and the same success messages are logged.
                if (File.Exists(DatabasePath))
                {
                    File.Delete(DatabasePath);
                    ActivityLog.LogDebug("Deleted database file at " + DatabasePath);
                }

                ActivityLog.LogDebug("ClearDatabase: Successful");
                ActivityLog.LogInfo("Cloud: Database reset.");
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug("Error - " + ex.Message);
                ActivityLog.LogError("Cloud: Failed to clear database - " + ex.Message);
            }
        }

        /// <summary>
        /// Searches the cache for an item by its ID
        /// </summary>
        /// <param name="itemId">The ID of the item to search for</param>
        /// <param name="searchPrevious">If true, searches the previous cache instead of the current cache</param>
        /// <returns>The cloud item if found, or null if not found</returns>
        public virtual T? FindById(string itemId, bool searchPrevious = false)
        {
            lock (this._itemsLock)
            {
                var collection = searchPrevious ? this._cloudItemsPrev : this._cloudItems;
                // Returns the first match ignoring case, or null. The item is returned by
                // reference, not copied, so changing it alters the cached entry without the lock.
                return collection.FirstOrDefault(i =>
                    i.Id.Equals(itemId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Gets a snapshot of all cached items
        /// </summary>
        /// <returns>A copy of all cached cloud items</returns>
        public List<T> GetAll()
        {
            lock (this._itemsLock)
            {
                // This is a shallow copy: the list is new, but the items in it are the cached
                // objects themselves.
                return new List<T>(this._cloudItems);
            }
        }

        /// <summary>
        /// Gets a copy of all previously cached items (used for diff comparison)
        /// </summary>
        /// <returns>A copy of previously cached items</returns>
        public List<T> GetAllPrev()
        {
            lock (this._itemsLock)
            {
                return new List<T>(this._cloudItemsPrev);
            }
        }

        /// <summary>
        /// Gets a snapshot of all cached trash items
        /// </summary>
        /// <returns>A copy of all cached trash items</returns>
        public List<T> GetAllTrash()
        {
            lock (this._itemsLock)
            {
                return new List<T>(this._cloudTrash);
            }
        }

        /// <summary>
        /// Clears the in-memory cache without removing items from the database.
        /// Forces a refresh from the API on the next operation.
        /// </summary>
        public virtual void InvalidateCache()
        {
            lock (this._itemsLock)
            {
                this._cloudItems.Clear();
                this._cloudTrash.Clear();
                this._latestScanTimestamp = DateTime.MinValue;
            }

            ActivityLog.LogDebug("InvalidateCache: Successfully invalidated cache");
        }

        /// <summary>
        /// Loads cached items from the database into memory
        /// </summary>
        /// <returns>True if cache was loaded successfully</returns>
        public bool LoadFromDatabase()
        {
            try
            {
                if (!File.Exists(DatabasePath))
                {
                    ActivityLog.LogDebug("LoadFromDatabase: Database file not found");
                    // A missing file returns false and leaves the in-memory sets as they were.
                    // LoadFromDatabase never creates the file.
                    return false;
                }

                using var db = new LiteDatabase(DatabasePath);

                // All three sets are swapped under one lock, so readers never see the current set
                // from the database next to the previous or trash set from before the load.
                lock (this._itemsLock)
                {
                    // Load current items
                    try
                    {
                        // If a stored collection cannot be read as T, only that collection is
                        // emptied, both in the database and in memory. The other two collections
                        // still load, and the method still returns true.
                        this._cloudItems = db.GetCollection<T>(this.CurrentCollectionName).FindAll().ToList();
                    }
                    catch (Exception migrationEx)
                    {
                        ActivityLog.LogDebug($"Schema migration: clearing {this.CurrentCollectionName} due to: {migrationEx.Message}");
                        db.GetCollection<T>(this.CurrentCollectionName).DeleteAll();
                        this._cloudItems = new List<T>();
                    }

                    // Load previous items for diff comparison
                    try
                    {
                        this._cloudItemsPrev = db.GetCollection<T>(this.PreviousCollectionName).FindAll().ToList();
                    }
                    catch (Exception migrationEx)
                    {
                        ActivityLog.LogDebug($"Schema migration: clearing {this.PreviousCollectionName} due to: {migrationEx.Message}");
                        db.GetCollection<T>(this.PreviousCollectionName).DeleteAll();
                        this._cloudItemsPrev = new List<T>();
                    }

                    // Load trash items
                    try
                    {
                        this._cloudTrash = db.GetCollection<T>(this.TrashCollectionName).FindAll().ToList();
                    }
                    catch (Exception migrationEx)
                    {
                        ActivityLog.LogDebug($"Schema migration: clearing {this.TrashCollectionName} due to: {migrationEx.Message}");
                        db.GetCollection<T>(this.TrashCollectionName).DeleteAll();
                        this._cloudTrash = new List<T>();
                    }
                }

                ActivityLog.LogDebug($"LoadFromDatabase: Loaded {this._cloudItems.Count} items," +
                    $" {this._cloudItemsPrev.Count} previous, {this._cloudTrash.Count} trash");

                return true;
            }
            catch (Exception ex)
            {
                ActivityLog.LogDebug("LoadFromDatabase: Error - " + ex.Message);
                // Any error here, including one while opening the database, returns false. Sets
                // that were already replaced before the error stay replaced.
                return false;
            }
        }

        /// <summary>
        /// Removes an item from the cache by its ID
        /// </summary>
        /// <param name="itemId">The ID of the item to remove</param>
        /// <returns>True if an item was removed, false if item was not found</returns>
        public bool Remove(string itemId)
        {
            var originalCount = 0;
            var removed = false;

            lock (this._itemsLock)
            {
                // The removed/not-removed result is decided by comparing counts inside the lock.
                // It is true if one or more entries were removed.
                originalCount = this._cloudItems.Count;

                // Remove any items matching the ID
                this._cloudItems.RemoveAll(i =>
                    i.Id.Equals(itemId, StringComparison.OrdinalIgnoreCase));

                removed = this._cloudItems.Count < originalCount;
            }

            if (removed)
            {
                ActivityLog.LogDebug($"Cloud {this.ItemTypeName} with ID '{itemId}' removed from cache");
            }

            return removed;
        }

        /// <summary>
        /// Updates the cache with a new list of items
        /// </summary>
        /// <param name="items">The new list of cloud items to cache</param>
        public virtual void UpdateCache(List<T> items)
        {
            lock (this._itemsLock)
            {
                // Move current items to previous cache before replacing
                this._cloudItemsPrev = this._cloudItems;

                // The incoming list is copied, so later changes the caller makes to it do not
                // reach the cache.
                this._cloudItems = new List<T>(items);
                // The timestamp is in UTC. DateTime.MinValue means no scan has happened since the
                // last clear or invalidate.
                this._latestScanTimestamp = DateTime.UtcNow;
            }

            // Persist to database
            this.PersistToDatabase();

            ActivityLog.LogDebug($"Cloud {this.ItemTypeName} cache updated with {items.Count} items");
        }

        /// <summary>
        /// Persists the current in-memory cache to the LiteDB database
        /// </summary>
        public virtual void PersistToDatabase()
        {
            try
            {
                using var db = new LiteDatabase(DatabasePath);

                // The lock is held through all the database writes, so the three lists cannot
                // change while they are being saved. Cache readers wait for the disk work to
                // finish.
                lock (this._itemsLock)
                {
                    // Sync current items
                    var currentCollection = db.GetCollection<T>(this.CurrentCollectionName);
                    var previousCollection = db.GetCollection<T>(this.PreviousCollectionName);
                    var trashCollection = db.GetCollection<T>(this.TrashCollectionName);

                    UpsertCollection(currentCollection, this._cloudItems);

                    // Save previous items
                    UpsertCollection(previousCollection, this._cloudItemsPrev);

                    // Save trash items
                    UpsertCollection(trashCollection, this._cloudTrash);
                }

                // These counts are read after the lock is released, so they may differ from what
                // was actually written.
                ActivityLog.LogDebug($"PersistToDatabase: Saved {this._cloudItems.Count}" +
                    $" items, {this._cloudItemsPrev.Count} previous items, {this._cloudTrash.Count} trash items");
            }
            catch (Exception ex)
            {
                // Persist errors are logged and not thrown. An update still takes effect in memory
                // when saving fails.
                ActivityLog.LogDebug("PersistToDatabase: Error - " + ex.Message);
                ActivityLog.LogError("Cloud: Failed to persist " + this.ItemTypeName + "s to database - " + ex.Message);
            }
        }

        /// <summary>
        /// Makes the stored collection mirror the list: stored ids missing from the list are
        /// deleted, then every listed item is upserted. Ids are compared ignoring case, so a stored
        /// "ABC" is kept when the list holds "abc". For an empty list, every stored item is deleted
        /// and nothing is written.
        /// </summary>
        private static void UpsertCollection(ILiteCollection<T> collection, List<T> items)
        {
            // Find items in collection that are not in the items list and remove them
            var existingIds = collection.FindAll().Select(i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var newIds = items.Select(i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            
            var idsToDelete = existingIds.Except(newIds, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var idToDelete in idsToDelete)
            {
                // Deletion comes before the upserts, so an id that is present in both sets is
                // never removed once it has been written.
                collection.Delete(idToDelete);
            }
            
            foreach (var item in items)
            {
                collection.Upsert(item);
            }
        }
    }
}
