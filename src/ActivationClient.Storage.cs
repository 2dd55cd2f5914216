/*
 * Loads, saves and deletes a license key through one of three stores chosen by CurrentKind: a
 * file, a registry value with a fallback key path, or an assembly resource. Each Try method
 * catches every exception, records the last one in Errors[LicenseState.Pending] and reports
 * failure through its bool result instead of throwing. The properties guard changes with CanModify
 * and keep the Checks flag set consistent. AssignFrom and CopyLinkedState copy settings from
 * another instance and move its live links into this one. After that move the source instance no
 * longer holds its event, activation, session, stop signal or validator thread.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace App.Licensing
{
    internal sealed partial class ActivationClient
    {
        [ComVisible(false)]
        public AssemblyName AssemblyName
        {
            // RunValidation runs before the stored identity is returned, so each read goes through
            // the same validation step as the other guarded getters.
            get {
                RunValidation();

                return AssemblyIdentity;
            }
            set
            {
                // When CanModify is false, setting throws and Checks is not touched.
                if (!CanModify)
                	throw new InvalidOperationException(MessageCatalog.GetString(5155));

                AssemblyIdentity = value;
                if (AssemblyIdentity == null)
                {
                    // The mask leaves out AssemblyNameSet, so assigning null clears that bit and
                    // any flag not listed. HasAssemblyName then reads false.
                    Checks &= (CheckKind.Validate |
                        CheckKind.AllowRead |
                        CheckKind.AllowWrite |
                        CheckKind.CacheResponse |
                        CheckKind.CheckExpiry |
                        CheckKind.CheckMachine |
                        CheckKind.CheckDate |
                        CheckKind.CheckSignature |
                        CheckKind.Online |
                        CheckKind.Offline |
                        CheckKind.Trial |
                        CheckKind.Subscription |
                        CheckKind.AutoRefreshOption |
                        CheckKind.UseRegistry |
                        CheckKind.UseFile |
                        CheckKind.UseResource |
                        CheckKind.EncryptStorage |
                        CheckKind.AllowDelete |
                        CheckKind.AllowShare |
                        CheckKind.Enabled |
                        CheckKind.AllowExport |
                        CheckKind.LogErrors |
                        CheckKind.ShowDialogs |
                        CheckKind.AllowPrint |
                        CheckKind.Silent |
                        CheckKind.Disabled |
                        CheckKind.AllowFloating |
                        CheckKind.AllowTransfer |
                        CheckKind.RequireOnline |
                        CheckKind.Strict |
                        CheckKind.Debug);
                }
                else
                    Checks |= CheckKind.AssemblyNameSet;
            }
        }
		
		/// <summary>
		/// Reports whether a non-null AssemblyName was assigned. It reads the AssemblyNameSet bit
		/// that the AssemblyName setter sets or clears.
		/// </summary>
		[ComVisible(false)]
		public bool HasAssemblyName
		{
			get {
                RunValidation();

                return (Checks & CheckKind.AssemblyNameSet) != 0;
			}
		}
		
		[ComVisible(false)]
		public bool IsEnabled
		{
			get {
                RunValidation();

                return (Checks & CheckKind.Enabled) != 0;
			}
			set {
				if (!CanModify)
					throw new InvalidOperationException(MessageCatalog.GetString(5155));
				
				// This mask leaves out Enabled, so setting false clears only that bit and any flag
				// not listed, and keeps AssemblyNameSet. Setting true ORs the bit back in.
				if (!value)
                    Checks &= (CheckKind.Validate |
                        CheckKind.AllowRead |
                        CheckKind.AllowWrite |
                        CheckKind.CacheResponse |
                        CheckKind.CheckExpiry |
                        CheckKind.CheckMachine |
                        CheckKind.CheckDate |
                        CheckKind.CheckSignature |
                        CheckKind.Online |
                        CheckKind.Offline |
                        CheckKind.Trial |
                        CheckKind.Subscription |
                        CheckKind.AutoRefreshOption |
                        CheckKind.UseRegistry |
                        CheckKind.UseFile |
                        CheckKind.UseResource |
                        CheckKind.EncryptStorage |
                        CheckKind.AllowDelete |
                        CheckKind.AllowShare |
                        CheckKind.AssemblyNameSet |
                        CheckKind.AllowExport |
                        CheckKind.LogErrors |
                        CheckKind.ShowDialogs |
                        CheckKind.AllowPrint |
                        CheckKind.Silent |
                        CheckKind.Disabled |
                        CheckKind.AllowFloating |
                        CheckKind.AllowTransfer |
                        CheckKind.RequireOnline |
                        CheckKind.Strict |
                        CheckKind.Debug);
                else
                    Checks |= CheckKind.Enabled;
			}
		}
		
        /// <summary>
        /// Exposes CallerAssembly. The Resource branch of TryLoad calls FindCallerAssembly before
        /// it reads this assembly, and it fails when the assembly is null.
        /// </summary>
        public Assembly OwnerAssembly
        {
            get
            {
                return CallerAssembly;
            }
            set
            {
                CallerAssembly= value;
            }
        }

        /// <summary>
        /// This method is used internally to provide the Clone function.
        /// </summary>
        /// <param name="options">The object to clone.</param>

        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComVisible(false)]
        public void AssignFrom(ActivationClient options)
        {
            // CopyLinkedState runs first so that its Dispose-bearing copy step and the link move
            // happen before State is taken from the source.
            CopyLinkedState(options);
            State = options.State;
        }

        /// <summary>
        /// This method is used internally to provide the Clone function.
        /// </summary>
        /// <param name="options">The object to clone.</param>
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        public void CopyLinkedState(ActivationClient options)
        {
            // Plain settings are copied first. EventName, the shared counters and reporter, Result
            // and the moved links follow after that.
            CopyAssemblyData(options);
            EventName = options.EventName;
            counters = options.counters;
            // The counters and the file watcher are shared with the source, but their Owner is moved
            // to this instance.
            if (counters != null)
                counters.Owner = this;
            reporter = options.reporter;
            if (reporter != null)
                reporter.Owner = this;
            Result = options.Result;
            // Must come last, because it nulls fields on the source. After this call the source
            // can no longer stop or signal the validator thread.
            MoveLinks(options);
        }

        /// <summary>
        /// Transfers ownership of the live objects: each field is copied and then nulled on the
        /// source, so only one instance refers to them. The counters and reporter are not handled
        /// here.
        /// </summary>
        private void MoveLinks(ActivationClient source)
        {
            instanceEvent = source.instanceEvent;
            source.instanceEvent = null;
            activation = source.activation;
            source.activation = null;
            refreshSession = source.refreshSession;
            source.refreshSession = null;
            stopSignal = source.stopSignal;
            validatorThread = source.validatorThread;
            source.stopSignal = null;
            source.validatorThread = null;
        }
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void CopyAssemblyData(ActivationClient options)
		{
            Checks = options.Checks;
            CurrentReadMode = options.CurrentReadMode;
            CurrentWriteMode = options.CurrentWriteMode;
            KeySource = options.KeySource;
            // The cached response goes through ArrayUtil.Copy instead of plain reference
            // assignment.
            CachedResponse = ArrayUtil.Copy(options.CachedResponse);
            InstallDate = options.InstallDate;
            ExpiresAt = options.ExpiresAt;
            ExpectedId = options.ExpectedId;
            ActivationKey = options.ActivationKey;
            ExtraLimit = options.ExtraLimit;
            Edition = options.Edition;
            ServerResponse = options.ServerResponse;
            LimitValue = options.LimitValue;
            MaxThreads = options.MaxThreads;
            MaxHandles = options.MaxHandles;
            BaseId = options.BaseId;
            TimerMinutes = options.TimerMinutes;
            CapacityValue = options.CapacityValue;
            LevelValue = options.LevelValue;
            ProductCode = options.ProductCode;
            ValidityPeriod = options.ValidityPeriod;
            RetryCount = options.RetryCount;
            nextCheckTime = options.nextCheckTime;
            ServerAddress = options.ServerAddress;
            // The source identity is cloned, so later changes to either instance's AssemblyName
            // object do not affect the other. A null source stays null.
            AssemblyIdentity = options.AssemblyIdentity == null ? null : options.AssemblyIdentity.Clone() as AssemblyName;
            Dispose(true);
		}

        public LicenseKind Kind
        {
            set { 
                	// Changing the kind resets the outcome. Result goes back to Pending, State to
                	// NotValidated, resources are disposed and recorded errors are cleared, so
                	// results from the old store never carry over.
                	CurrentKind = value;
                	Result = LicenseState.Pending;
                	State = ValidationState.NotValidated;
                    Dispose();
            		Errors.Clear();
                  }
            get { return CurrentKind;
                }
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool TryLoad()
        {
            // Only one branch matches CurrentKind. For any other kind the method returns false
            // without recording an error.
            bool success = false;			
            try {		

                if (CurrentKind == LicenseKind.File)
                {
                    // The whole file at ProductKey becomes the key. A missing file throws, and the
                    // outer catch records it.
                    using (StreamReader sr = File.OpenText(ProductKey)) {
                        LicenseKey = sr.ReadToEnd();
                        success = true;
                    }
                }
                if (CurrentKind == LicenseKind.Registry) {

                    RegistryKey key = null; 
                    string valueName = null; 					
                    // The search starts at TrialKey. After each failed attempt GetParentKeyName
                    // gives the next path to try, and the loop ends at the first success or when
                    // it returns null.
                    string keyPath = TrialKey;
                    do {
                        try {
                            if (OpenRegistryKey(ref key, ref valueName, keyPath, false))
                            {
                                using (key) {
                                    object content = key.GetValue(valueName);
                                    // A missing value throws inside the inner try, so it is
                                    // recorded and the search moves on to the fallback path.
                                    if (content == null)
                                        throw new Exception(MessageCatalog.GetString(7453));
                                    else if (content is byte[]) {
                                        // A byte array is decoded as UTF-8. This matches the form
                                        // TrySave writes.
                                        byte[] data = (byte[])content;
                                        LicenseKey = Encoding.UTF8.GetString(data, 0, data.Length);
                                        success = true;
                                        // A success clears the error recorded by an earlier path,
                                        // so Errors reflects only the final outcome.
                                        Errors[LicenseState.Pending] = null;
                                    }
                                    else if (content is string) {
                                        // A value of any type other than byte[] or string leaves
                                        // success false and records no error, so the loop tries
                                        // the next path.
                                        LicenseKey = (string)content;
                                        success = true;
                                        Errors[LicenseState.Pending] = null;
                                    }
                                }
                            }
                        }
                        catch (Exception ex) {
                            // Only the latest failure is kept, because each attempt overwrites the
                            // same Errors slot.
                            Errors[LicenseState.Pending] = ex;
                        }
                        if (success == true)
                            break;

                        keyPath = GetParentKeyName(keyPath);
                    } while (keyPath != null);

                }
                if (CurrentKind == LicenseKind.Resource)
                {
                    // An empty or null resource name, or an unknown caller assembly, throws before
                    // any lookup. The outer catch turns this into a false result.
                    if (ResourceName == null || ResourceName == "")
                        throw new Exception(MessageCatalog.GetString(7548));
                    
                    string resourceName = ResourceName;
                    FindCallerAssembly();
                    if (CallerAssembly == null)
                        throw new Exception(MessageCatalog.GetString(7641));
                    
                    // A name without a comma is read as a manifest resource. With a comma, it is
                    // split into a ResourceManager base name and an item name.
                    int index = resourceName.IndexOf(',');
                    if (index == -1) {
                        Stream stream = CallerAssembly.GetManifestResourceStream(resourceName);
                        if (stream == null)
                            throw new Exception(MessageCatalog.GetString(7766));
                        
                        // The manifest stream is decoded as ASCII, and the reader and stream are
                        // closed by hand here.
                        StreamReader sr = new StreamReader(stream, Encoding.ASCII);
                        LicenseKey = sr.ReadToEnd();
                        sr.Close();
                        stream.Close();
                        success = true;
                    }
                    else {
                        // For the name "Base,Item", baseName becomes "Base" (after one catalog
                        // substring is removed) and itemName becomes "Item".
                        string baseName = resourceName.Substring(0, index);
                        baseName = baseName.Replace(MessageCatalog.GetString(7914), "");					
                        string itemName = resourceName.Substring(index + 1);
                        
                        System.Resources.ResourceManager resources = new System.Resources.ResourceManager(baseName, CallerAssembly);
                        object item = resources.GetObject(itemName);
                        if (item == null)
                            throw new Exception(MessageCatalog.GetString(7766));
                        // The as-cast gives null for a non-string item, yet success is still set
                        // to true.
                        LicenseKey = item as string;
                        resources.ReleaseAllResources();
                        success = true;
                    }
                }
            }
            catch (Exception ex) {
                Errors[LicenseState.Pending] = ex;
            }            
            return success;       
        }

        private string GetParentKeyName(string keyPath)
        {
            // Returns a rewritten path only when keyPath starts with the catalog prefix, by
            // swapping that prefix for its replacement. Any other path gives null, which ends the
            // registry search.
            if (keyPath.StartsWith(MessageCatalog.GetString(7935)))
                return keyPath.Replace(MessageCatalog.GetString(7935), MessageCatalog.GetString(7956));

            return null;
        }
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool TrySave()
        {
            bool success = false;
            try {
                // The file branch writes EventName to ProductKey. File.CreateText replaces any
                // existing file.
                if (CurrentKind == LicenseKind.File) {

                    using (StreamWriter sw = File.CreateText(ProductKey)) {
                        sw.Write(EventName);
                        success = true;
                    }
                }


                if (CurrentKind == LicenseKind.Registry) {
                    RegistryKey key = null;
                    string valueName = null;
                    string keyPath = TrialKey;
                    do {
                        try {
                            if (OpenRegistryKey(ref key, ref valueName, keyPath, true))
                            {
                                using (key) {
                                    // The value is stored as UTF-8 bytes, which TryLoad's byte[]
                                    // branch decodes. The search falls back through parent paths
                                    // in the same way as loading.
                                    byte[] data = Encoding.UTF8.GetBytes(EventName);
                                    key.SetValue(valueName, data);
                                    success = true;
                                    Errors[LicenseState.Pending] = null;
                                }
                            }
                        }
                        catch (Exception ex) {
                            Errors[LicenseState.Pending] = ex;
                        }

                        if (success)
                            break;
                        
                        keyPath = GetParentKeyName(keyPath);
                    } while (keyPath != null);
                }

                // Resources cannot be written. The exception is caught below, so the caller sees
                // false with the error in Errors.
                if (CurrentKind == LicenseKind.Resource) 
                	throw new InvalidOperationException(MessageCatalog.GetString(8011));
            }
           	catch (Exception ex) {
                Errors[LicenseState.Pending] = ex;
            }
            return success;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public bool TryDelete()
        {
            bool success = false;
			try {
                if (CurrentKind == LicenseKind.File) {

                    // Deletion errors are swallowed here without being recorded. A missing file
                    // also gives false.
                    try {
                        if (File.Exists(ProductKey)) {
                            File.Delete(ProductKey);
                            success = true;
                        }
                    }
                    catch {}
                }

                if (CurrentKind == LicenseKind.Registry) {
                    RegistryKey key = null;
                    string valueName = null;
                    string keyPath = TrialKey;
                    do {
                        try {
                            if (OpenRegistryKey(ref key, ref valueName, keyPath, true))
                            {
                                using (key) {
                                    // Passing false means a missing value does not throw, so the
                                    // delete counts as a success even when nothing was stored.
                                    key.DeleteValue(valueName, false);
                                    success = true;
                                    Errors[LicenseState.Pending] = null;
                                }
                            }
                        }
                        catch (Exception ex) {
                            Errors[LicenseState.Pending] = ex;
                        }

                        if (success == true)
                            break;

                        keyPath = GetParentKeyName(keyPath);
                    } while (keyPath != null);
                }
            } 
            catch (Exception ex) {
                Errors[LicenseState.Pending] = ex;
            }
            return success;
        }
        
        /// <summary>
        /// Builds the path from the executable's folder and its name without extension, plus a
        /// catalog suffix. For "dir\tool.exe" the result is Path.Combine("dir", "tool" + suffix).
        /// Any failure gives an empty string.
        /// </summary>
        private string BuildDefaultFilePath()
        {
            try {
                string path = System.Windows.Forms.Application.ExecutablePath;
                string fileName = Path.GetFileNameWithoutExtension(path);
                path = Path.GetDirectoryName(path);
                path = Path.Combine(path, fileName + MessageCatalog.GetString(8124));
                
                return path;
            }
            catch {
            }

            return string.Empty;
        }

        private string BuildDefaultRegistryPath()
        {
            try {
                // Channel is turned into text and placed between two catalog strings. Any failure
                // gives an empty string.
                string keyPath = ArrayUtil.ToText(Channel);
                keyPath = MessageCatalog.GetString(8141) + keyPath + MessageCatalog.GetString(8164);
				
                return keyPath;
            }
            catch {
            }
            return string.Empty;
        }

        public string ProductKey
        {        
            // The default path is filled in lazily. If BuildDefaultFilePath returns empty, the
            // next read tries again, because a zero length counts as unset.
            get { if (LicenseFilePath == null || LicenseFilePath.Length == 0)
                    LicenseFilePath = BuildDefaultFilePath();
         
                return LicenseFilePath; }
            set { LicenseFilePath = value; }
        }

        /// <summary>
        /// Maps to ResourceName, the name the Resource branch of TryLoad looks up.
        /// </summary>
        public string SubscriptionKey
        {
            get { return ResourceName; }
            set { ResourceName = value; }
        }
	}
}
