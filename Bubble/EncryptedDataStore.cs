/*
 * Keeps a key-value store in memory and persists it as an AES-encrypted JSON file, with up to five
 * rotating cyclic backups and time-stamped daily backups, in the internal persistent folder and
 * also the external one when the two differ. The constructor derives a secret from the store
 * secret and device ID, then loads the main file, falling back to cyclic and then daily backups
 * from newest to oldest. If nothing loads, it invokes the corruption callback and writes a fresh,
 * empty save. Typed setters only mark the data dirty, and Synchronize writes it through Save. Save
 * encrypts the JSON with a key and IV that EK masks and stores at the head of the same file.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Ionic.Zip;
using Ionic.Zlib;

using Garravel;
using Garravel.PseudoRandomNumberGenerators;

public class EncryptedDataStore : IDataStore {
    /// <summary>
    /// The cyclic index wraps modulo this value, so only files ending in .bckup.0 through .bckup.4
    /// are written.
    /// </summary>
    private const int	MAX_CYCLIC_BACKUPS_COUNT	= 5;
    /// <summary>
    /// Used in daily backup file names and in the names of copies made of broken files.
    /// </summary>
    private const string DATE_TIME_FORMAT			= "yyyy.MM.dd_HH.mm.ss";

    /// <summary>
    /// Each key byte is hidden at one position among 32 bytes, so a 16-byte key becomes 512 encoded
    /// bytes.
    /// </summary>
    private const byte 	MASK_TAB_SIZE				= 32;

    private const int	KEY_SIZE_BITS				= 128;
    private const int	BLOCK_SIZE_BITS				= 128;

    private const int 	KEY_SIZE_BYTES				= KEY_SIZE_BITS / 8;
    private const int 	BLOCK_SIZE_BYTES			= BLOCK_SIZE_BITS / 8;

    /// <summary>
    /// 16 * 32 = 512 bytes for the encoded key; the encoded IV has the same size because both sizes
    /// are 128 bits.
    /// </summary>
    private const int	ENCODED_KEY_SIZE			= KEY_SIZE_BYTES * MASK_TAB_SIZE;
    private const int	ENCODED_BLOCK_SIZE			= BLOCK_SIZE_BYTES * MASK_TAB_SIZE;

    /// <summary>
    /// 512 + 512 = 1024 header bytes that LoadData expects before the ciphertext. LoadData sizes
    /// the second buffer with ENCODED_KEY_SIZE, which only works because the two sizes are equal.
    /// </summary>
    private const int 	ENCODED_KEYS_BYTES			= ENCODED_KEY_SIZE + ENCODED_BLOCK_SIZE;

    /// <summary>
    /// The H1 pair seeds FastRandomByte when the AES key is masked or unmasked, and the H2 pair
    /// does the same for the IV. Changing either pair makes existing files undecodable.
    /// </summary>
    private const byte	H1A							= 32;
    private const byte	H1B							= 99;
    private const byte 	H2A							= 214;
    private const byte 	H2B							= 32;
    private const byte 	H3A							= 137;
    private const byte 	H3B							= 94;
    private const byte 	H4A							= 88;
    private const byte 	H4B							= 105;
    private const byte 	H5A							= 201;
    private const byte 	H5B							= 196;

    /// <summary>
    /// EK and DK both read this table with wrapped indices, so any change to it breaks existing
    /// files.
    /// </summary>
    private static readonly byte[] HDATA			= new byte[]
                                                    {
                                                        254,49,240,233,54,128,234,66,236,252,121,209,157,176,117,208,35,245,252,198,246,248,29,
                                                        219,191,192,39,185,146,148,209,127,79,139,179,12,4,179,210,201,217,39,23,99,165,172,26,
                                                        171,195,49,179,240,33,27,34,122,126,199,117,60,53,248,147,114,46,14,226,67,108,127,193,
                                                        235,202,253,152,47,237,168,28,108,180,238,111,206,37,65,116,210,3,28,66,231,73,94,181,
                                                        121,182,84,152,179,98,34,74,87,7,50,75,73,113,51,4,31,239,236,25,53,122,154,57,56,249,202,
                                                        228,127,247,242,76,223,214,114,82,171,193,199,130,177,187,30,72,248,30,181,41,41,59,33,
                                                        103,30,82,203,79,128,189,145,148,203,224,107,231,152,38,206,202,224,97,78,41,146,135,198,
                                                        4,203,86,153,7,213,31,238,166,196,169,238,99,84,251,156,86,77,192,153,190,236,205,209,114,
                                                        73,85,219,177,237,166,196,132,30,135,182,222,165,33,222,17,41,132,29,205,152,194,145,182,142,
                                                        140,218,175,240,164,179,255,56,2,150,38,144,145,182,227,81,63,218,173,213,0,52,159,91,230,175,122,
                                                        130,199,192,131,121,246,228,129,37
                                                    };

    /// <summary>
    /// Holds every entry between loads and saves. TryLoad merges decoded entries into it, and Save
    /// serializes the whole dictionary.
    /// </summary>
    private readonly Dictionary < string , object > dataStore	= new Dictionary < string , object >();
    /// <summary>
    /// Set by the setters, and by DeleteKey only when something was removed. A completed write
    /// clears it.
    /// </summary>
    private bool dataIsDirty									= false;
    /// <summary>
    /// When set, the next Save reads back the file it wrote and makes backups only if that file
    /// decodes.
    /// </summary>
    private bool importantChanges								= false;

    /// <summary>
    /// Starts at -1 so that the first backup goes to slot 0. Load replaces it with the slot number
    /// of the most recently updated cyclic backup.
    /// </summary>
    private int currentCyclicBackupIndex						= -1;
    /// <summary>
    /// DateTime.MinValue when there is no daily backup, so the first 24-hour check passes.
    /// </summary>
    private DateTime latestDailyBackup;

    /// <summary>
    /// The 16-byte MD5 result that GenerateKey, EK and DK all XOR into their bytes.
    /// </summary>
    private byte[] secret;

    /// <summary>
    /// Encoded 512-byte forms of the AES key and IV. Load never fills them, so they stay null until
    /// the first Save, which generates a new key and IV for this instance and reuses them
    /// afterwards.
    /// </summary>
    private byte[] key1;
    private byte[] key2;

    private const string	FILE_STORE_NAME				= "gfgame.dat";
    private const string	FILE_PREFIX_CYCLICK_BACKUP    = "bckup";
    private const string	FILE_PREFIX_DAILY_BACKUP    = "daily_bckup";
    private const int       DAILY_BACKUPS_LIMIT = 30;


    public EncryptedDataStore ( string storeSecret , string deviceID , Action onCorruptedSave ) {
        var md5                         = MD5.Create();
        // Hashes the store secret, the device ID and the device ID's MD5 together. The same store
        // secret with another device ID therefore gives different store keys and key masks.
        secret                          = md5.ComputeHash ( Encoding.UTF8.GetBytes ( storeSecret + deviceID + DataUtils.CalculateHashMD5 (deviceID) ) );

        bool loadSucceeded = Load(false);
        // if there is no file for the main path
        if ( !loadSucceeded && !PathsHelper.InternalAndExternalAreTheSame ) {
            // Reached only when the main location yielded nothing; Load clears the dictionary
            // again before trying the external location.
            loadSucceeded = Load(true);
        }
        // if nothing can be loaded
        if (!loadSucceeded) {
            // Clears any key material so that Save generates a fresh key and IV.
            key1 = null;
            key2 = null;

            // Both Load calls have cleared the dictionary, so the callback runs before an empty
            // store is written over the unreadable files.
            onCorruptedSave.Invoke ();
            Save();
        }
    }
    
    /// <summary>
    /// The flag stays set until a Save succeeds in reading its own file back.
    /// </summary>
    public void MarkChangesAsImportant()
    {
        importantChanges = true;
    }

    /// <summary>
    /// Returns only files that exist: the main store first, then cyclic backups, then daily
    /// backups, each group in the order IOUtils.SortByUpdateTime leaves it.
    /// </summary>
    public string[] GetAllBackupPaths(bool external)
    {
        string curStorePath = GetStorePath(external);
        string[] cyclickBackups = GetCyclicBackupPaths(external);
        string[] dailyBackups = GetDailyBackupPaths(external);
        // Capacity is one slot for the main file plus one per candidate backup.
        List<string> allPoints = new List<string>( 1 + cyclickBackups.Length + dailyBackups.Length);
        if (File.Exists(curStorePath))
        {
            allPoints.Add(curStorePath);
        }
        foreach (string cbp in cyclickBackups)
        {
            if (File.Exists(cbp))
            {
                allPoints.Add(cbp);
            }
        }
        foreach (string dbp in dailyBackups)
        {
            if (File.Exists(dbp))
            {
                allPoints.Add(dbp);
            }
        }
        return allPoints.ToArray();
    }

    public void Synchronize()
    {
        // Writes only when something changed, but PlayerPrefs is flushed on every call.
        if (dataIsDirty)
        {
            Save();
        }
        PlayerPrefs.Save();
    }

    public bool HasKey(string key) {
        // Looks up the encoded form, because the dictionary never holds plain key names.
        return dataStore.ContainsKey(GenerateKey (key));
    }

    public void DeleteKey(string key) {
        // Remove returns false for absent keys, so deleting a missing key does not trigger a
        // write.
        if ( dataStore.Remove(GenerateKey (key)) ) {
            dataIsDirty = true;
        }
    }

    public string GetString(string key) {
        return GetString (key, null);
    }

    public string GetString(string key, string defaultValue) {
        string value   = DataUtils.SafeGetString ( dataStore, GenerateKey (key) , defaultValue );
        return value;
    }

    public void SetString(string key, string value) {
        // Overwrites any earlier value under the same key, whatever its type.
        dataStore[GenerateKey (key)] = value;
        dataIsDirty = true;
    }

    public bool GetBool(string key) {
        return DataUtils.SafeGetBoolean ( dataStore , GenerateKey (key) , false );
    }

    public bool GetBool(string key, bool defaultValue) {
        return DataUtils.SafeGetBoolean ( dataStore , GenerateKey (key) , defaultValue );
    }

    public void SetBool(string key, bool value) {
        dataStore[GenerateKey (key)] = value;
        dataIsDirty = true;
    }

    public int GetInt(string key) {
        // Without a default, the fallback for a missing or mismatched value is whatever DataUtils
        // returns.
        return DataUtils.SafeGetInt ( dataStore , GenerateKey (key) );
    }

    public int GetInt(string key, int defaultValue) {
        return DataUtils.SafeGetInt ( dataStore , GenerateKey (key) , defaultValue );
    }

    public void SetInt(string key, int value) {
        dataStore[GenerateKey (key)] = value;
        dataIsDirty = true;
    }

    public long GetLong(string key) {
        return DataUtils.SafeGetLong ( dataStore, GenerateKey (key) );
    }

    public long GetLong(string key, long defaultValue) {
        return DataUtils.SafeGetLong ( dataStore, GenerateKey (key) , defaultValue );
    }

    public void SetLong(string key, long value) {
        dataStore[GenerateKey (key)] = value;
        dataIsDirty = true;
    }

    public float GetFloat(string key) {
        return DataUtils.SafeGetFloat ( dataStore , GenerateKey (key) );
    }

    public float GetFloat(string key, float defaultValue) {
        return DataUtils.SafeGetFloat ( dataStore , GenerateKey (key) , defaultValue );
    }

    public void SetFloat(string key, float value) {
        dataStore[GenerateKey (key)] = value;
        dataIsDirty = true;
    }

    public double GetDouble(string key) {
        return DataUtils.SafeGetDouble ( dataStore , GenerateKey (key) );
    }

    public double GetDouble(string key, double defaultValue) {
        return DataUtils.SafeGetDouble ( dataStore , GenerateKey (key) , defaultValue );
    }

    public void SetDouble(string key, double value) {
        dataStore[GenerateKey (key)] = value;
        dataIsDirty = true;
    }

    private void Save() {
        // Writes the internal copy first. The external copy is written separately, with its own
        // readback check and backups.
        Save(false);
        // Save in other location
        if ( !PathsHelper.InternalAndExternalAreTheSame ) {
            Save(true);
        }
    }

    private void Save(bool external) {
        try {
            // constructing data and converting to base 64
            AesCryptoServiceProvider aes = GCP ( ref key1 , ref key2 );
            // The whole dictionary is encoded on each save, not just the entries that changed.
            string data                 = JSON.Encode ( dataStore , false , false );
            ICryptoTransform enc		= aes.CreateEncryptor ( aes.Key , aes.IV );

            string savePath				= GetStorePath(external);
            // Allows three writes in total: a failed check decrements the limit to 2 and then 1,
            // each time retrying, and the third failure reaches 0 and logs an error.
            int repetitionLimit = 3;
            // Pads with spaces by the remainder of the UTF-8 length. A 37-byte JSON gives 37 % 16
            // = 5 spaces, and each retry adds 16 more.
            int addedSpace = System.Text.Encoding.UTF8.GetByteCount(data) % BLOCK_SIZE_BYTES;
            bool repeat;
            do
            {
                repeat = false;
                // encrypting data
                using ( MemoryStream msEncrypted = new MemoryStream() ) {
                    using ( CryptoStream cryptstreamEncrypt = new CryptoStream ( msEncrypted , enc , CryptoStreamMode.Write ) ) {
                        using ( StreamWriter swEncrypt = new StreamWriter ( cryptstreamEncrypt ) ) {
                            swEncrypt.Write ( data );
                            // dirty fix for failing during save, cannot allow one block to have only '}'
                            // this cause decoding issues
                            int i = addedSpace;
                            while ( i-- > 0 ) {
                                swEncrypt.Write(' ');
                            }
                        }
                        byte[] encrypted        = msEncrypted.ToArray();

                        // save to file
                        SaveData ( savePath , key1 , key2 , encrypted );
                        // Cleared once the file is written, even before the readback check below.
                        dataIsDirty             = false;
                    }
                }
                // Decrypts the file just written. Backups are made only when it decodes into a
                // dictionary; otherwise the file is rewritten with more padding.
                if (importantChanges)
                {
                    string json = LoadJSON(savePath);
                    IDictionary checkDict = JSON.Decode(json) as IDictionary;
                    bool hasSave = (checkDict != null);
                    if (hasSave)
                    {
                        MakeBackupFromCurrentSave(external);
                        importantChanges = false;
                    }
                    else if (--repetitionLimit > 0)
                    {
                        // Set before the rewrite; the next write clears it again. After the final
                        // failure the flag stays clear, but importantChanges stays set, so a later
                        // Save checks again.
                        dataIsDirty = true;
                        addedSpace += BLOCK_SIZE_BYTES;
                        repeat = true;
                    }
                    else
                    {
                        Debug.LogError("Can't create working save.");
                    }
                }
                

            } while (repeat);
        }
        catch ( Exception e ) {
            // Errors are only logged. If the failure comes before the write, dataIsDirty stays
            // true, so the next Synchronize tries again.
            Debug.LogError ( "Saving data fail with exception: " + e );
        }
    }

    private bool Load(bool external) {
        // Resets all load state so that a second call, for the external location, starts empty.
        dataStore.Clear();
        dataIsDirty = false;
        currentCyclicBackupIndex = -1;

        string[] cyclicBackups  = GetCyclicBackupPaths(external);
        if (cyclicBackups.Length > 0)
        {
            // Takes the last path in the sorted list as the latest slot. An extension of ".3"
            // gives Substring(1) = "3", so the next backup writes slot 4. A non-numeric extension
            // leaves the index at -1.
            var maxBackupExtension = Path.GetExtension(cyclicBackups[cyclicBackups.Length - 1]);
            int maxBackupIndex = -1;
            if (maxBackupExtension.Length > 0 && int.TryParse ( maxBackupExtension.Substring ( 1 ) , out maxBackupIndex ) ) {
                currentCyclicBackupIndex = maxBackupIndex;
            }
        }
        string[] dailyBackups = GetDailyBackupPaths(external);
        if (dailyBackups.Length > 0)
        {
            latestDailyBackup = IOUtils.SafeGetFileUpdateTime( dailyBackups[dailyBackups.Length - 1]);
        }
        else {
            latestDailyBackup = DateTime.MinValue;
        }

        string curStorePath = GetStorePath(external);
        
        // Only a successful main load creates backups, so each startup with a readable main file
        // takes the next cyclic slot. Loads from backups create none.
        bool loadSuccess = TryLoad(curStorePath);
        if (loadSuccess)
        {
            // successful load of main store - backup it in our standard backup system (cyclic and daily)
            MakeBackupFromCurrentSave(external);
        }
        if (!loadSuccess)
        {
            // main store cannot be loaded, try load from newest to oldest cyclic backup
            for (int i = cyclicBackups.Length - 1; i >= 0 && !loadSuccess; i--)
            {
                loadSuccess = TryLoad(cyclicBackups[i]);
            }
        }
        if (!loadSuccess)
        {
            for (int i = dailyBackups.Length - 1; i >= 0 && !loadSuccess; i--)
            {
                loadSuccess = TryLoad(dailyBackups[i]);
            }
        }
        return loadSuccess;
	}

    /// <summary>
    /// Returns false for a missing file without logging. Any other failure, including a file that
    /// decodes to something other than a dictionary, copies the file into the temporary cache under
    /// its name and a UTC stamp, and logs the error.
    /// </summary>
    private bool TryLoad(string path)
    {
        IDictionary dict = null;
        try
        {
            var dataToLoad = LoadJSON( path );
            dict = JSON.Decode( dataToLoad ) as IDictionary;
            if (dict == null){ 
            throw new InvalidDataException("Can't decode save dictionary from save.");
            }
        }catch (FileNotFoundException) {
        }catch ( Exception e ) {
            var broken_path = Application.temporaryCachePath;
            string fileName = Path.GetFileName(path);
            string backUpFileName = "broken_backup-{0}-{1}";
            string backUpPath = Path.Combine( broken_path, string.Format ( backUpFileName , fileName, DateTime.UtcNow.ToString ( DATE_TIME_FORMAT ) ) );
            IOUtils.SafeFileCopy ( path , backUpPath , false , false );
            Debug.LogError ( string.Format("Loading data from '{0}' fail with exception: {1}\nPrepared backup copy at '{2}'."
                , path , e.Message, backUpPath ) );

        }
        if (dict == null)
        {
            return false;
        }
        // Entries with non-string keys are skipped, and existing entries with the same key are
        // overwritten.
        foreach (DictionaryEntry pair in dict)
        {
            string key = pair.Key as string;
            if (key != null)
            {
                dataStore[key] = pair.Value;
            }
        }
        return true;
    }

    private string LoadJSON(string path) {
        // reading data as base64 and converting to normal data (json)
        byte[] key1, key2, data;
        // These locals shadow the fields, so reading a file never changes the keys this instance
        // saves with.
        LoadData ( path , out key1 , out key2 , out data );

        string json;

        // If the stored key material does not decode, GCP generates random keys into the locals,
        // and the resulting decryption does not produce the saved JSON. When LoadData returned
        // null data, the MemoryStream constructor throws, and TryLoad treats that as a broken
        // file.
        AesCryptoServiceProvider aes = GCP ( ref key1 , ref key2 );
        ICryptoTransform dec		= aes.CreateDecryptor ( aes.Key , aes.IV );

        using ( MemoryStream msDescrypt = new MemoryStream ( data ) ) {
            using ( CryptoStream cryptstreamDescrypt = new CryptoStream ( msDescrypt , dec , CryptoStreamMode.Read ) ) {
                using ( StreamReader srDescrypt = new StreamReader ( cryptstreamDescrypt ) ) {
                    json = srDescrypt.ReadToEnd();
                    return json;
                }
            }
        }
    }

    private void MakeBackupFromCurrentSave(bool external)
    {
        DateTime now = DateTime.UtcNow;
        string curStorePath = GetStorePath(external);
        // Math.Abs also triggers a daily copy when the clock has moved back by 24 hours or more.
        if ( Math.Abs ( ( now - latestDailyBackup ).TotalHours ) >= 24d )
        {
            var todaysBackup = GetCurrentDailyBackupPath(external);
            IOUtils.SafeFileCopy ( curStorePath, todaysBackup , false , true );
            // Stores the copy's file time, not now, so the next check measures from what is
            // actually on disk.
            latestDailyBackup = IOUtils.SafeGetFileUpdateTime ( todaysBackup );
            LimitDailyBackups ( external );
        }
        // cycle index between counts of allowed
        currentCyclicBackupIndex = ( currentCyclicBackupIndex + 1 ) % MAX_CYCLIC_BACKUPS_COUNT;

        IOUtils.SafeFileCopy ( curStorePath , GetCyclicBackupPath ( currentCyclicBackupIndex , external ) , true , true );
    }

    private static string GetStorePath(bool external) {
        string result								= Path.Combine( GetPersistantDataPath(external), FILE_STORE_NAME );
        return result;
    }

    private static string GetCyclicBackupPath(int index, bool external) {
        // Gives names such as gfgame.dat.bckup.2 in the chosen folder.
        return Path.Combine ( GetPersistantDataPath(external) , string.Format("{0}.{1}.{2}", FILE_STORE_NAME , FILE_PREFIX_CYCLICK_BACKUP , index ) );
    }

    private static string[] GetCyclicBackupPaths(bool external)
    {
        // The wildcard matches any suffix, so Load's extension parse tolerates files other than
        // numbered slots.
        var files = IOUtils.SafeGetDirectoryFiles ( GetPersistantDataPath(external) , string.Format("{0}.{1}.*", FILE_STORE_NAME , FILE_PREFIX_CYCLICK_BACKUP ) , false );

        IOUtils.SortByUpdateTime ( files );
        return files;
    }

    private static string GetCurrentDailyBackupPath(bool external) {
        // The name changes each second, in UTC, so every daily copy gets its own file.
        return Path.Combine(GetPersistantDataPath(external), string.Format("{0}.{1}.{2}", FILE_STORE_NAME, FILE_PREFIX_DAILY_BACKUP, DateTime.UtcNow.ToString(DATE_TIME_FORMAT)));
    }

    private static string[] GetDailyBackupPaths(bool external)
    {
        var files = IOUtils.SafeGetDirectoryFiles(GetPersistantDataPath(external), string.Format("{0}.{1}.*", FILE_STORE_NAME, FILE_PREFIX_DAILY_BACKUP), false);

        IOUtils.SortByUpdateTime(files);
        return files;
    }

    private static void LimitDailyBackups(bool external) {
        var files = IOUtils.SafeGetDirectoryFiles(GetPersistantDataPath(external), string.Format("{0}.{1}.*", FILE_STORE_NAME, FILE_PREFIX_DAILY_BACKUP), false);
        // Keeps at most 30 daily backups.
        IOUtils.LimitFilesToLatest ( files, DAILY_BACKUPS_LIMIT, true );
    }

    public static string GetPersistantDataPath(bool external) {
        if (external)
        {
            return PathsHelper.ExternalStoragePersistantPath;
        }
        return PathsHelper.InternalStoragePersistantPath;
    }

    //encodes key with specified secret word
    private string GenerateKey(string key) {
        // Example: the key "ab" gives bytes 0x61 and 0x62, each XORed with secret[0] and
        // secret[1]. Names longer than 16 bytes wrap around the secret. The result is Base64, so a
        // given name maps to the same dictionary key only under the same secret.
        byte[] smallkey							= Encoding.UTF8.GetBytes(key);
        byte[] bytes							= new byte[ smallkey.Length ];
        // hashing key with secret word, using XOR.

        smallkey.CopyTo ( bytes , 0 );
        int secretLength						= secret.Length;

        for (int i = 0; i < smallkey.Length; i ++) {
            bytes[i] = ( byte ) ( smallkey[i] ^ secret[ i % secretLength ] );
        }

        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Builds a 128-bit AES provider. The supplied key and IV are used only if both decode through
    /// DK to 16 bytes. Otherwise a random key and IV are generated, and their EK encodings are
    /// returned through the refs. Save passes the fields, so the first save fixes the keys for the
    /// instance.
    /// </summary>
    private AesCryptoServiceProvider GCP ( ref byte[] key1 , ref byte[] key2 ) {
        var aes                     = new AesCryptoServiceProvider();
        aes.KeySize                 = KEY_SIZE_BITS;
        aes.BlockSize               = BLOCK_SIZE_BITS;

        bool generateNewKeys        = true;

        if ( key1 != null && key2 != null ) {
            try {
                var k1              = DK ( key1 , H1A , H1B );
                var k2              = DK ( key2 , H2A , H2B );

                // A 512-byte encoding gives 512 / 32 = 16 bytes. A 480-byte one would give 15 and
                // be rejected.
                if ( k1.Length == KEY_SIZE_BYTES && k2.Length == KEY_SIZE_BYTES ) {
                    aes.Key         = k1;
                    aes.IV          = k2;
                    generateNewKeys = false;
                }
            }
            catch ( Exception ) {
            }
        }

        if ( generateNewKeys ) {
            aes.GenerateKey ();
            aes.GenerateIV ();

            var k1                  = EK ( aes.Key , H1A , H1B );
            var k2                  = EK ( aes.IV , H2A , H2B );

            key1                    = k1;
            key2                    = k2;
        }
        return aes;
    }

    /// <summary>
    /// Fills one 32-byte slot per key byte with random bytes. A FastRandomByte sequence seeded by
    /// ha and hb picks, per byte, the result position rng0, the mask positions rng1 and rng2, and
    /// the HDATA offsets rng3 and rng4. For byte i = 1 with rng0 % 32 = 7, the result lands at
    /// index 32 + 7 = 39.
    /// </summary>
    private byte[] EK ( byte[] keyBytes , byte ha , byte hb ) {
        var frn                     = new FastRandomByte ( ha , hb );

        var maskTab                 = new byte[ keyBytes.Length * MASK_TAB_SIZE ];

        for ( int i=0 , iL=maskTab.Length ; i<iL ; i++ ) {
            // The upper bound of Range is exclusive, so the bytes span 0 to 255.
            maskTab [ i ]           = ( byte ) UnityEngine.Random.Range(0, 256);
        }

        for ( int i=0 , iL=keyBytes.Length ; i<iL ; i++ ) {
            var rng0                = frn.GetNext();
            var rng1                = frn.GetNext();
            var rng2                = frn.GetNext();
            var rng3                = frn.GetNext();

            // Forces the mask positions away from rng0, so storing the result cannot overwrite a
            // mask byte DK still needs.
            while ( rng1%MASK_TAB_SIZE == rng0%MASK_TAB_SIZE ) {
                rng1                = frn.GetNext();
            }

            while ( rng2%MASK_TAB_SIZE == rng0%MASK_TAB_SIZE ) {
                rng2                = frn.GetNext();
            }

            var rng4                = frn.GetNext();

            byte tmp                = MathUtils.ROR ( keyBytes[i] , maskTab [ i * MASK_TAB_SIZE + rng1%MASK_TAB_SIZE ] );
            tmp                     ^= maskTab [ i * MASK_TAB_SIZE + rng2%MASK_TAB_SIZE ];
            tmp                     = MathUtils.ROR ( tmp , HDATA [ ( i + rng3 ) % HDATA.Length ] );
            tmp                     ^=  HDATA [ ( i + rng4 ) % HDATA.Length ];
            // XORing the secret means the encoding only decodes with the same store secret and
            // device ID.
            tmp                     ^= secret[ i % secret.Length ];

            maskTab [ i * MASK_TAB_SIZE + rng0%MASK_TAB_SIZE ]              = tmp;
        }

        return maskTab;
    }

    /// <summary>
    /// Undoes EK's steps in reverse order: it reads the byte at rng0, XORs the secret and
    /// HDATA[rng4], applies ROL by HDATA[rng3], XORs the rng2 mask, and applies ROL by the rng1
    /// mask. The output has one byte per 32 input bytes.
    /// </summary>
    private byte[] DK ( byte[] encodedKeyBytes , byte ha , byte hb ) {
        var frn                     = new FastRandomByte ( ha , hb );
        var keyBytes                = new byte[ encodedKeyBytes.Length / MASK_TAB_SIZE ];

        // The draw order must match EK exactly, including the retry loops, or every later position
        // shifts.
        for ( int i=0 , iL=keyBytes.Length ; i<iL ; i++ ) {
            var rng0                = frn.GetNext();
            var rng1                = frn.GetNext();
            var rng2                = frn.GetNext();
            var rng3                = frn.GetNext();

            while ( rng1%MASK_TAB_SIZE == rng0%MASK_TAB_SIZE ) {
                rng1                = frn.GetNext();
            }

            while ( rng2%MASK_TAB_SIZE == rng0%MASK_TAB_SIZE ) {
                rng2                = frn.GetNext();
            }

            var rng4                = frn.GetNext();

            byte tmp                = encodedKeyBytes [ i * MASK_TAB_SIZE + rng0%MASK_TAB_SIZE ];
            tmp                     ^= secret[ i % secret.Length ];
            tmp                     ^= HDATA[ ( i + rng4 ) % HDATA.Length ];
            tmp                     = MathUtils.ROL ( tmp , HDATA[ ( i + rng3 ) % HDATA.Length ] );
            tmp                     ^= encodedKeyBytes [ i * MASK_TAB_SIZE + rng2%MASK_TAB_SIZE ];
            keyBytes [ i ]          = MathUtils.ROL ( tmp , encodedKeyBytes [ i * MASK_TAB_SIZE + rng1%MASK_TAB_SIZE ] );
        }
        return keyBytes;
    }

    /// <summary>
    /// Writes the 512-byte encoded key, the 512-byte encoded IV, then the ciphertext, which is the
    /// layout LoadData reads back.
    /// </summary>
    private void SaveData ( string path , byte[] key1 , byte[] key2 , byte[] data ) {
        using ( FileStream f = new FileStream ( path , FileMode.Create ) ) {
            // clearing old data, and put new data in there
            f.SetLength ( 0 );

            f.Write( key1 , 0 , key1.Length );
            f.Write( key2 , 0 , key2.Length );

            if ( data != null ) {
                f.Write( data , 0 , data.Length );
            }
        }
    }

    private void LoadData ( string path , out byte[] key1 , out byte[] key2 , out byte[] data ) {
        key1                = null;
        key2                = null;
        data                = null;

        // Throws FileNotFoundException for a missing path, which TryLoad treats as a quiet miss.
        using ( FileStream f = new FileStream ( path , FileMode.Open ) ) {
            // file size
            long size = f.Length;
            // size of data
            long msize = size - ENCODED_KEYS_BYTES;

            // if size of file is less than the size of both keys and size of data
            if ( msize < 0 ) {
                // Leaves all three outputs null; the caller's MemoryStream then throws.
                return;
            }

            key1            = new byte[ ENCODED_KEY_SIZE ];
            key2            = new byte[ ENCODED_KEY_SIZE ];
            data            = new byte[ msize ];

            // A short read is treated as a failure rather than retried. For a 1040-byte file, the
            // data buffer gets 1040 - 1024 = 16 bytes.
            if ( f.Read ( key1 , 0 , key1.Length ) != key1.Length || f.Read ( key2 , 0 , key2.Length ) != key2.Length
                 || f.Read ( data , 0 , data.Length ) != data.Length ) {
                key1        = null;
                key2        = null;
                data        = null;
            }
        }
    }
}
