/*
 * Runs BitLocker setup and monitoring on the local machine as a resumable state machine. The step
 * reached is kept in the sensor database under "managedBySE": missing or 0 starts setup, 10 waits
 * for the recovery key to be confirmed, 1 waits for encryption to finish and 2 monitors.
 * getBitlockerEncyptionStatus is the entry point and runs every step whose flag value matches, so
 * one call can move through several steps. Volume data is read from the Win32_EncryptableVolume
 * and Win32_Volume WMI classes. Turning encryption on is done by an embedded PowerShell script run
 * through the container link. resetEncryption clears the flag so the next call starts setup again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Software;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System.Net.NetworkInformation;
using System.DirectoryServices;

namespace QuaneVex.Agents.BitlockerEncryptionAgent

{
    /// <summary>
    /// Holds the sensor database and the recovery key as instance state. The database is set again
    /// on each call to getBitlockerEncyptionStatus or resetEncryption, so callers should use those
    /// before any other member that reads it.
    /// </summary>
    public class BitlockerEncryptFuncs
    {
        #region const
        const int FVE_FORCE_ENCRYPTION_TYPE_UNSPECIFIED = 0;
        const int FVE_PROVISIONING_MODIFIER_USED_SPACE = 0x100;
        const int FVE_DPAPI_NG_FLAG_UNLOCK_AS_SERVICE_ACCOUNT = 1;
        const string DEFAULT_DISCOVERY_VOLUME_TYPE = "<default>";
        #endregion

        /// <summary>
        /// Recovery key used while enabling volumes. In each call it is assigned at the first
        /// volume that reaches the key check, before it is read. It is cleared when the caller has
        /// not confirmed the key, which stops every later volume from being enabled in that pass.
        /// </summary>
        private string recoveryKey = string.Empty;

        /// <summary>
        /// Sensor key/value store. It holds the step flag, the recovery key and the encrypted
        /// password. While it is null the flag reads as -1 and every write is skipped.
        /// </summary>
        private SensorDB db;

        #region Variables & Logger
        
        /// <summary>
        /// One static logger shared by all instances, named after the agent type rather than this
        /// class.
        /// </summary>
        private readonly static ILog log4 = LogManager.GetLogger(typeof(BitlockerEncryptionAgent));
        #endregion Variables & Logger

        /// <summary>
        /// Collects the report text in sbOut and result codes in result, and returns the same
        /// result object with Message set. Later steps run only if result.State is still Ok after
        /// the checks, so a result passed in already in another state skips everything after
        /// validation. An empty selection list means every non-removable volume that has a drive
        /// letter. Selected names must use the same "Label (X:)" or "X:" form that getVolumes
        /// returns as keys.
        /// </summary>
        public Result getBitlockerEncyptionStatus(string selVolumesRAW, string password, string passwordRetype, string encryptionMethod, string savedRecKey, SensorDB db, IContainerLink link, string guid, Result result)
        {
            StringBuilder sbOut = new StringBuilder();
            sbOut.AppendLine("Bitlocker Managed Encryption");
            sbOut.AppendLine("----------------------------------------------");

            // selVolumesRAW is parsed before the try block, so an exception thrown here is not
            // caught by the handlers below and goes to the caller.
            List<string> selVolumes = OCCRemoteListParser.parseRemoteList(selVolumesRAW);

            // Every validation runs, even after one has failed, so a single run reports all
            // password, conflicting-software and API problems together.
            try
            {
                this.db = db;
                //pw checks
                if (doesNotMeetPasswordComplexity(password))
                {
                    result.State = ResultState.Error;
                    sbOut.AppendLine("---ERROR: password does not comply with policies!");
                    result.addValue("pwdPolyErr", new ResultValue(ResultState.Error));
                }
                if (doesPWContainsGermanSpecialChars(password))
                {
                    result.State = ResultState.Error;
                    sbOut.AppendLine("---ERROR: Special chars like Äö and ß should not be used, as Bitlocker currently only supports an english layout");
                    result.addValue("pwdSpecialCharErr", new ResultValue(ResultState.Error));
                }
                if (password != passwordRetype)
                {
                    result.State = ResultState.Error;
                    sbOut.AppendLine("---ERROR: Passwords does not match! Please make sure you have entered a correct password!");
                    result.addValue("pwRetypeInvalid", new ResultValue(ResultState.Error));
                }

                //other encryption check
                string foundEncr = detectExternalEncryption();
                if (!String.IsNullOrEmpty(foundEncr))
                {
                    result.State = ResultState.Error;
                    new ResultValue(ResultState.Error).addValue("software", foundEncr);
                    sbOut.AppendLine("---ERROR: Detected other installed encryption software!");
                    result.addValue("extEncryptApp", new ResultValue(ResultState.Error));
                }
                //api avaible check
                if (!isBitlockerAPIAvaiable())
                {
                    result.State = ResultState.Error;
                    sbOut.AppendLine("---ERROR: Bitlocker API seems to be not available! Please make sure that Bitlocker is supported on your OS");
                    result.addValue("notSupp", new ResultValue(ResultState.Error));
                }
            }
            catch (Exception ex)
            {
                log4.Debug("BitLocker Encrypt - inititialisation failed", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                sbOut.AppendLine("--Error: An unknown error has occured during the initialisation of our BitLocker encryption check!");
            }

            // The checks above only ever set the state to Error, so this branch runs only if the
            // caller passed in Ok and no check failed.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    // A missing or unreadable flag reads as -1 and is turned into 0, so a first
                    // run starts setup. With no database the write is skipped, the flag stays -1,
                    // and none of the blocks below run.
                    if (getManagedBySEFlag() == -1)
                    {
                        log4.Debug("BITLOCKER, flag not found, set for initialisation");
                        setManagedBySEFlag(0);
                    }

                    // Flag 0 means full setup: decrypt, clear the stored key, set policy, then
                    // enable. Flag 10 means an earlier run stopped at the recovery key check, so
                    // it goes straight to enabling the volumes that are already decrypted.
                    int flag = getManagedBySEFlag();
                    if (flag == 0 || flag == 10)
                    {
                        log4.Debug("BITLOCKER, get all volumes");
                        List<BitlockerVolumeInfo> volOO = getBitLockerVolumesViaWMI();

                        bool useTPM = detectTPM();

                        // This part runs only on a fresh start. A run that resumes from 10 does
                        // not decrypt again and does not delete the recovery key stored in the
                        // database.
                        if (flag == 0)
                        {
                            log4.Debug("BITLOCKER, init process started");
                            log4.Debug("BITLOCKER, disable all protections");
                            foreach (BitlockerVolumeInfo i in volOO)
                            {
                                // disableBitlocker blocks until each selected volume is fully
                                // decrypted, so this loop can take a long time on encrypted
                                // drives.
                                if (selVolumes.Count <= 0 || selVolumes.Contains(i.Name))
                                { 
                                    disableBitlocker(i.Name);
                                }
                            }

                            // Protectors were removed above, so a stored recovery key is dropped
                            // and a new one is created and saved on enable.
                            if (this.db != null)
                            {
                                this.db.deleteFromDB("recoveryKey");
                            }

                            //set registry -> tpm or not
                            log4.Debug("BITLOCKER, detect TPM and set registry");
                            setBitlockerRegistryKeys(useTPM);
                        }

                        // setInProgress records that at least one volume reported
                        // "EncryptionInProgress". keyChecked makes sure only the first qualifying
                        // volume in the sorted order, or an OS volume, checks the recovery key.
                        bool setInProgress = false;
                        bool keyChecked = false;
                        // Volumes are read again because the decryption above changed their
                        // conversion state. The OS volume goes first so its recovery key check
                        // runs before any data volume.
                        volOO = getBitLockerVolumesViaWMI().OrderBy(v => v.VolumeType == VolumeType.OSVolume ? 0 : 1).ToList();
                        //enable
                        foreach (BitlockerVolumeInfo volume in volOO)
                        {
                            if (selVolumes.Count <= 0 || selVolumes.Contains(volume.Name))
                            {
                                log4.Debug("BITLOCKER, Try to enable bitlocker for " + volume.Name);
                                // Only fully decrypted volumes are enabled. Volumes that are
                                // already encrypting or encrypted are skipped, so running this
                                // again does not start a second conversion.
                                if (volume.ConState == ConversionStatus.FULLY_DECRYPTED)
                                {
                                    if (volume.VolumeType == VolumeType.OSVolume || !keyChecked)
                                    {
                                        keyChecked = true;
                                        //get rec key
                                        recoveryKey = getRecoveryKey(volume.DriveLetter);
                                        log4.Debug("Found and set rec key: " + !string.IsNullOrEmpty(recoveryKey));
                                        if (string.IsNullOrEmpty(recoveryKey))
                                        {
                                            result.State = ResultState.Error;
                                            sbOut.AppendLine("---ERROR: Failed to create/get recovery key!");
                                            result.addValue("recovKeyErr", new ResultValue(ResultState.Error));
                                        }
                                        log4.Debug("savedRecKey matches: " + (recoveryKey == savedRecKey));
                                        // The caller must supply a savedRecKey equal to the
                                        // generated key. For example, a key is created,
                                        // savedRecKey is empty, and flag 10 is written. On the
                                        // next run the same key is read from the database and
                                        // compared again. Only after it matches does enabling go
                                        // ahead.
                                        if ((recoveryKey != savedRecKey) || (string.IsNullOrEmpty(savedRecKey)))
                                        {
                                            recoveryKey = string.Empty;
                                            result.State = ResultState.Error;
                                            sbOut.AppendLine("---ERROR: Please save the created recovery key via our setting! After that our sensor will start enabling Bitlocker!");
                                            result.addValue("saveRecKeyError", new ResultValue(ResultState.Error));
                                            //write flag for next run
                                            setManagedBySEFlag(10);
                                        }
                                    }

                                    // If the key check failed, recoveryKey is empty, so this
                                    // volume and every later one in the same pass are skipped.
                                    // Data volumes after the first reuse the key checked earlier
                                    // in this pass.
                                    if (!string.IsNullOrEmpty(recoveryKey))
                                    {
                                        string res = "Unknown";
                                        // The TPM-based script option is used only for the OS
                                        // volume when a TPM reports itself enabled. Every other
                                        // volume is enabled with the password only.
                                        if (volume.VolumeType == VolumeType.OSVolume && useTPM)
                                        {
                                            res = enableBitlocker(volume.DriveLetter, encryptionMethod, password, true, link, guid);
                                        }
                                        else
                                        {
                                            res = enableBitlocker(volume.DriveLetter, encryptionMethod, password, false, link, guid);
                                        }

                                        // Any status other than "EncryptionInProgress" or text
                                        // containing "HRESULT" is neither counted as progress nor
                                        // reported as an error.
                                        if (res == "EncryptionInProgress")
                                        {
                                            setInProgress = true;
                                        }
                                        else if (res.Contains("HRESULT"))
                                        {
                                            // This HRESULT is matched as text in the script output
                                            // and mapped to its own result code, used-space-only
                                            // encryption on thin provisioned storage. Every other
                                            // HRESULT is reported under unkBLErr together with the
                                            // raw text.
                                            if (res.Contains("0x803100A5"))
                                            {
                                                result.State = ResultState.Error;
                                                result.addValue("usedSpaceErr", new ResultValue(ResultState.Error));
                                                sbOut.AppendLine("---Error: BitLocker Drive Encryption only supports Used Space Only encryption on thin provisioned storage.");
                                            }
                                            else
                                            {
                                                sbOut.AppendLine("---Error: Unknown enable error occured: " + res);
                                                result.State = ResultState.Error;
                                                ResultValue rVal = new ResultValue(ResultState.Error);
                                                rVal.addValue("msg", res);
                                                result.addValue("unkBLErr", rVal);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The flag moves to 1 only if the whole pass had no error and at least one
                        // volume started encrypting. Otherwise it stays at 0 or 10 and the next
                        // call tries to enable again.
                        if ((result.State == ResultState.Ok) && setInProgress)
                        {
                            log4.Debug("BITLOCKER, set flag for In progress");
                            setManagedBySEFlag(1);
                        }
                    }

                    // The flag is read again here, so a pass that has just set 1 checks progress
                    // in the same call.
                    if (getManagedBySEFlag() == 1)
                    {
                        log4.Debug("BITLOCKER, in progress, wait for finialisation");
                        List<BitlockerVolumeInfo> volOO = getBitLockerVolumesViaWMI();

                        int encryptionDone = 0;
                        // The target count is the number of selected names, or all listed volumes
                        // if nothing is selected. A selected name that matches no volume is never
                        // counted as done, so the flag then stays at 1.
                        int selVolLen = 0;
                        if (selVolumes.Count > 0)
                        {
                            selVolLen = selVolumes.Count;
                        }
                        else
                        {
                            selVolLen = volOO.Count();
                        }

                        //Wait for finish
                        foreach (BitlockerVolumeInfo namei in volOO)
                        {
                            if (selVolumes.Count <= 0 || selVolumes.Contains(namei.Name))
                            {
                                // The conversion state used for counting comes from a fresh query
                                // for each volume. The progress values reported below come from
                                // the snapshot taken at the start of this block.
                                BitlockerVolumeInfo volume = getSelectedVolume(namei.Name);
                                if (volume.ConState == ConversionStatus.FULLY_ENCRYPTED)
                                {
                                    encryptionDone++;
                                }
                                // Auto-unlock is attempted on every in-progress check for data
                                // volumes only. Failures are only logged inside enableAutoUnlock.
                                if (volume.VolumeType != VolumeType.OSVolume)
                                {
                                    enableAutoUnlock(volume.DriveLetter);
                                }
                                ResultValue volumeVale = new ResultValue(ResultState.NotInitialized);
                                volumeVale.addValue("name", namei.Name);
                                volumeVale.addValue("encPerc", namei.CryptedInPercent);
                                volumeVale.addValue("encStateStr", namei.ConState.ToString());
                                result.addValue("encProgress", volumeVale);
                                sbOut.AppendLine("---Check on volume " + namei.Name);
                                sbOut.AppendLine("------Status: " + namei.ConState.ToString());
                                sbOut.AppendLine("------Progress: " + namei.CryptedInPercent.ToString() + "%");
                                sbOut.AppendLine();
                            }
                        }

                        log4.Debug("Waiting for finalisation...");
                        // Example: two selected volumes, one FULLY_ENCRYPTED and one at 60
                        // percent. Then 1 < 2, the flag stays 1 and the next call checks again.
                        if (encryptionDone >= selVolLen)
                        {
                            log4.Debug("BITLOCKER, finished");
                            setManagedBySEFlag(2);
                        }
                    }

                    // Monitoring also runs in the same call right after the step above sets 2, and
                    // on every later call.
                    if (getManagedBySEFlag() == 2)
                    {
                        log4.Debug("BITLOCKER, do monitoring part");
                        bool useTPM = detectTPM();

                        List<BitlockerVolumeInfo> volOO = getBitLockerVolumesViaWMI();
                        List<ResultValue> volumes = new List<ResultValue>();

                        int any = 0;
                        foreach (BitlockerVolumeInfo volume in volOO)
                        {
                            if (selVolumes.Count <= 0 || selVolumes.Contains(volume.Name))
                            {
                                // A volume counts as successful only if it is fully encrypted, its
                                // protection status is PROTECTED, and it has the key protector
                                // type expected for it. Lock state and encryption method are
                                // reported for information only.
                                bool volDone = true;
                                ResultValue volumeVale = new ResultValue(ResultState.NotInitialized);
                                volumeVale.addValue("name", volume.Name);
                                sbOut.AppendLine("---Check on volume " + volume.Name);

                                volumeVale.addValue("convStateStr", volume.ConState.ToString());
                                if (volume.ConState == ConversionStatus.FULLY_ENCRYPTED)
                                {
                                    volumeVale.addValue("convState", ResultState.Ok);
                                    sbOut.AppendLine("----OK: Volume is encrypted");
                                }
                                else
                                {
                                    volDone = false;
                                    volumeVale.addValue("convState", ResultState.Error);
                                    sbOut.AppendLine("----ERROR: Volume is not encrypted");
                                }

                                volumeVale.addValue("activeStateStr", volume.IsActiveState.ToString());
                                if (volume.IsActiveState != ProtectionStatus.PROTECTED)
                                {
                                    volDone = false;
                                    volumeVale.addValue("activeState", ResultState.Error);
                                    sbOut.AppendLine("----ERROR: State is " + volume.IsActiveState.ToString());
                                }
                                else
                                {
                                    volumeVale.addValue("activeState", ResultState.Ok);
                                    sbOut.AppendLine("----OK: State is " + volume.IsActiveState.ToString());
                                }


                                volumeVale.addValue("lockState", volume.LockState.ToString());
                                sbOut.AppendLine("----INFO: LockState is " + volume.LockState.ToString());

                                volumeVale.addValue("cryptedMethodStr", volume.CryptingMethod.ToString());
                                sbOut.AppendLine("----INFO: Encryption is " + volume.CryptingMethod.ToString());

                                // The expected protector depends on TPM detection in this run: the
                                // TPM type on the OS volume when a TPM is enabled, otherwise the
                                // type used for the password.
                                if (!hasRelevantKeyProtectors(volume, useTPM))
                                {
                                    volDone = false;
                                    volumeVale.addValue("keyProtectState", ResultState.Error);
                                    sbOut.AppendLine("----ERROR: Missing key protectors!");
                                }
                                else
                                {
                                    volumeVale.addValue("hasKeyProt", 1);
                                    volumeVale.addValue("keyProtectState", ResultState.Ok);
                                    sbOut.AppendLine("----OK: All required key protectors!");
                                }

                                //add all volume infos
                                volumes.Add(volumeVale);
                                // any counts successful volumes. The overall result below is Ok
                                // only if it equals the number of selected volumes found.
                                if (volDone)
                                    any++;
                            }
                        }

                        // No matching volumes, whether there are no volumes at all or the
                        // selection matches none, gives the noVolumes error instead of an empty Ok
                        // result.
                        if (volumes.Count > 0)
                        {
                            ResultValue overallVolumeRes;
                            if (volumes.Count == any)
                            {
                                overallVolumeRes = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                overallVolumeRes = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            overallVolumeRes.addValue("succCnt", any);
                            volumes.ForEach(items => overallVolumeRes.addValue("items", items));
                            result.addValue("bitLockVol", overallVolumeRes);
                        }
                        else
                        {
                            result.addValue("noVolumes", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                            sbOut.AppendLine("----ERROR: No Volumes found");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("Bitlocker encryption execution failed", ex);
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                    sbOut.AppendLine("--Error: An unknown error has occured during the execution of our BitLocker encryption check!");
                }
            }

            // Message and result state are set on every path, including when setup was skipped or
            // an exception was caught.
            result.Message = sbOut.ToString();
            return result;
        }

        /// <summary>
        /// Adds an external-key protector to the volume and turns on auto-unlock with it. Nothing
        /// is done when IsAutoUnlockEnabled reports it as already on. Every failure is
        /// only logged.
        /// </summary>
        private void enableAutoUnlock(string name)
        {
            try
            {
                ManagementObject volumeOO = getBitlockerVolumeObject(name);
                if (volumeOO != null)
                {
                    ManagementBaseObject inParams = volumeOO.GetMethodParameters("IsAutoUnlockEnabled");
                    ManagementBaseObject qryResults = volumeOO.InvokeMethod("IsAutoUnlockEnabled", inParams, null);
                    bool isAutoUnlockEnabled = (bool)qryResults["IsAutoUnlockEnabled"];
                    if (isAutoUnlockEnabled)
                    {
                        return;
                    }
                    // This ID comes from the IsAutoUnlockEnabled output but is replaced by the new
                    // protector's ID before it is used.
                    string volumeKeyProtectorID = qryResults["VolumeKeyProtectorID"].ToString();

                    //enable auto unlock
                    ManagementBaseObject inParams2 = volumeOO.GetMethodParameters("ProtectKeyWithExternalKey");
                    // The method parameters are passed without being filled in, so WMI creates the
                    // external key itself. Auto-unlock is then enabled with the ID of that new
                    // protector, but only if its return value is 0.
                    qryResults = volumeOO.InvokeMethod("ProtectKeyWithExternalKey", inParams2, null);
                    var retVal = (uint)qryResults["returnValue"];
                    if (retVal == 0)
                    {
                        volumeKeyProtectorID = qryResults["VolumeKeyProtectorID"].ToString();

                        ManagementBaseObject inParams3 = volumeOO.GetMethodParameters("EnableAutoUnlock");
                        inParams3["VolumeKeyProtectorID"] = volumeKeyProtectorID;

                        volumeOO.InvokeMethod("EnableAutoUnlock", inParams3, null);

                    }
                }
            }catch(Exception exe)
            {
                log4.Debug("Auto Unlock failed!", exe);
            }
        }

        /// <summary>
        /// Runs the embedded enable script with the drive letter, method, encrypted password and
        /// TPM switch. It returns the "status" of the first "blData" entry from the script's JSON,
        /// or the raw output if that status is empty. An exception thrown here is caught by the
        /// caller's outer handler.
        /// </summary>
        private string enableBitlocker(string volume, string encryptionMethod, string pwd, bool useTPM, IContainerLink link, string guid)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            string returnString = "Unknown";
            parameters.Add("volume", volume);
            parameters.Add("encryptionMethod", encryptionMethod);
            //encode pwd cause of special chars
            parameters.Add("pass", PowerShellAPI.Encrypt(pwd));

            if (useTPM)
                parameters.Add("useTPM", 1);
            else
                parameters.Add("useTPM", 0);

            // The encrypted password is stored in the database on every enable attempt, with the
            // same encoding as the script parameter.
            if (db != null)
                db.saveInDB("passwordUsed", PowerShellAPI.Encrypt(pwd));

            // The script is read as a manifest resource of this assembly, so the resource name
            // must match the embedded file's namespace and file name.
            byte[] script = QuaneVex.Utilities.StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.BitlockerEncryptionAgent.BitlockerEncryptionAgent_Enable.ps1"));
            PSResult psResult = new PSResult();
            psResult = link.DirectPowerShell(guid, script, parameters, psResult);

            // Only the DataAvailable state is treated as success. Any other queue state throws,
            // which fails the whole run through the caller's catch.
            if (psResult.CurrentState != QueueStatus.DataAvailable)
            {
                log4.Error("ExchangeMailboxInfo getRemoteData failed PSResult, " + psResult.Result);
                throw new Exception("Could not read information from powershell");
            }

            log4.Debug("Complete Result: " + psResult.Result);
            SimplePSObject result = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);
            if (result != null)
            {
                log4.Debug("Script Message: " + result.message);

                JObject obj = JObject.Parse(result.extraData.ToJsonString());
                log4.Debug("JSON DATA: " + obj.ToString());
                // Expects extraData to hold a "blData" array whose first element has a "status"
                // field. A missing field throws, which aborts the run.
                returnString = ((JValue)obj["blData"].First["status"]).Value.ToString();
            }
            if (string.IsNullOrEmpty(returnString))
            {
                returnString = psResult.Result;
            }
            return returnString;
        }

        /// <summary>
        /// Does anything only while the flag is 0. It decrypts the volume, waits for full
        /// decryption, and then deletes all key protectors. It returns true only if Decrypt
        /// returned 0. Failures are logged and return false.
        /// </summary>
        private bool disableBitlocker(string volume)
        {
            bool retVal = false;
            try
            {
                BitlockerVolumeInfo selVol = getSelectedVolume(volume);
                if (selVol == null)
                {
                    log4.Debug("No volume found with the name " + volume);
                }
                else if (getManagedBySEFlag() == 0)
                {
                    ManagementObject vol = getBitlockerVolumeObject(selVol.DriveLetter);

                    //decrypt
                    uint retDec = (uint)vol.InvokeMethod("Decrypt", null);
                    log4.Debug("Decrypt result for " + volume + ": " + retDec.ToString());
                    if (retDec != 0)
                    {
                        log4.Debug("Decrypt for volume failed ,Res: " + retDec.ToString());
                    }
                    else
                    {
                        // Polls about every 15 seconds, and sleeps at least once even if the
                        // volume is already decrypted. It blocks until the volume reports
                        // FULLY_DECRYPTED, with no limit on the number of tries.
                        do
                        {
                            selVol = getSelectedVolume(volume);
                            Thread.Sleep(15000);
                        }
                        while (selVol.ConState != ConversionStatus.FULLY_DECRYPTED);

                        //delete keys
                        uint retDelete = (uint)vol.InvokeMethod("DeleteKeyProtectors", null);
                        // Protectors are deleted only after decryption has finished. The caller
                        // then removes the stored recovery key so that a new one is created.
                        log4.Debug("Delete result for " + volume + ": " + retDelete.ToString());

                        retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Disabling has failed", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Each call runs a full WMI enumeration and returns the first volume whose display name
        /// matches, or null.
        /// </summary>
        private BitlockerVolumeInfo getSelectedVolume(string volume)
        {
            List<BitlockerVolumeInfo> selVolOO = getBitLockerVolumesViaWMI();
            BitlockerVolumeInfo resultVol = null;
            foreach (BitlockerVolumeInfo volumeS in selVolOO)
            {
                if (volumeS.Name == volume)
                {
                    resultVol = volumeS;
                    break;
                }
            }

            return resultVol;
        }

        /// <summary>
        /// Writes the step flag as decimal text. With no database, or if the write throws, the step
        /// is not saved and the same step runs again next time.
        /// </summary>
        private void setManagedBySEFlag(int value)
        {
            try
            {
                if (db != null)
                {
                    db.saveInDB("managedBySE", value.ToString());
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Could not set flag", ex);
            }
        }

        /// <summary>
        /// Returns -1 for no database, a missing or empty value, or text that does not parse as an
        /// integer. The caller treats all of these as a fresh start.
        /// </summary>
        private int getManagedBySEFlag()
        {
            int retVal = -1;
            try
            {
                if (db != null)
                {
                    string rawValue = db.readFromDB("managedBySE");
                    if (!string.IsNullOrEmpty(rawValue))
                    {
                        retVal = int.Parse(rawValue);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Could not set flag", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the stored key if present, so the key stays the same across runs until setup
        /// deletes it. Otherwise it creates a numerical password protector on the given drive and
        /// reads its value. Any WMI failure returns an empty string, which the caller reports as
        /// recovKeyErr.
        /// </summary>
        private string getRecoveryKey(string driveLetter)
        {
            string returnKey = string.Empty;
            try
            {
                //load from db
                if (db != null)
                {
                    string dbVal = db.readFromDB("recoveryKey");
                    if (!string.IsNullOrEmpty(dbVal))
                    {
                        returnKey = dbVal;
                    }
                }

                if (string.IsNullOrEmpty(returnKey))
                {
                    //load from api
                    ManagementObject volumeOO = getBitlockerVolumeObject(driveLetter);

                    // The parameters are left unset, so WMI generates the numerical password. Each
                    // call without a stored key adds another protector to the volume.
                    ManagementBaseObject inParams = volumeOO.GetMethodParameters("ProtectKeyWithNumericalPassword");
                    ManagementBaseObject qryResults = volumeOO.InvokeMethod("ProtectKeyWithNumericalPassword", inParams, null);
                    string volumeKeyProtectorID = qryResults["VolumeKeyProtectorID"].ToString();

                    if (!string.IsNullOrEmpty(volumeKeyProtectorID))
                    {
                        inParams = volumeOO.GetMethodParameters("GetKeyProtectorNumericalPassword");
                        inParams["VolumeKeyProtectorID"] = volumeKeyProtectorID;
                        qryResults = volumeOO.InvokeMethod("GetKeyProtectorNumericalPassword", inParams, null);
                        returnKey = qryResults["NumericalPassword"].ToString();

                        // The new key is stored at once so that the next run compares the same
                        // value with what the caller saved.
                        if (db != null && !string.IsNullOrEmpty(returnKey))
                        {
                            db.saveInDB("recoveryKey", returnKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Recovery key, get failure", ex);
            }
            return returnKey;
        }

        /// <summary>
        /// Builds a 48-digit code in 8 groups of 6 joined by dashes, 55 characters in all, for
        /// example 123456-...-654321.
        /// </summary>
        public string GenerateRandomCode()
        {
            string s = "";
            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                // I used 48 cause I want 8 blocks
                for (int i = 0; i < 48; i++)
                {
                    // Bytes 250 to 255 are drawn again, so the remaining 250 values (25 of each
                    // last digit) give every decimal digit the same chance.
                    do
                    {
                        rand.GetBytes(buffer);
                    }
                    while (buffer[0] >= 250);
                    // Each byte from 0 to 249 gives its last decimal digit, for example 137 gives
                    // 7.
                    int rIndex = buffer[0] % 10;
                    s += rIndex.ToString();
                }
            }
            // Then i need to be divided by six
            string key = "";
            // Works because 48 is a multiple of 6. Substring(j, 6) would throw if the length were
            // not.
            for (int j = 0; j < s.Length; j += 6)
            {
                key += s.Substring(j, 6) + "-"; // take six characters
            }
            // Removes the trailing dash left by the loop, which adds one after every group.
            key = key.Substring(0, key.Length - 1); // Remove the extra "-" at the end
            return key;
        }

        /// <summary>
        /// Writes BitLocker policy values under HKLM\SOFTWARE\Policies\Microsoft\FVE and creates
        /// the FVE key if it is missing. Integer values are written as DWORDs. Any failure, such as
        /// missing write access, is only logged and setup goes on.
        /// </summary>
        private void setBitlockerRegistryKeys(bool useTPM)
        {
            try
            {
                // OpenSubKey returns null if the parent key is missing. The null access then
                // throws and is caught below.
                using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Microsoft", true))
                {
                    if (!key.GetSubKeyNames().Contains("FVE"))
                    {
                        key.CreateSubKey("FVE");
                    }
                }

                using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Microsoft\\FVE", true))
                {
                    key.SetValue("OSPassphrase", 1);
                    key.SetValue("OSPassphraseASCIIOnly", 0);
                    key.SetValue("OSPassphraseComplexity", 2);
                    key.SetValue("OSPassphraseLength", 8);
                    key.SetValue("EnableBDEWithNoTPM", 1);
                    key.SetValue("UseAdvancedStartup", 1);
                    // TPM values are only written when a TPM is detected. Values written by an
                    // earlier run are not removed when no TPM is found.
                    if (useTPM)
                    {
                        key.SetValue("UseTPM", 2);
                        key.SetValue("UseTPMKey", 2);
                        key.SetValue("UseTPMPIN", 2);
                        key.SetValue("UseTPMKeyPIN", 2);
                    }
                    key.SetValue("UseEnhancedPin", 1);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Setting registry keys failed", ex);
            }
        }

        /// <summary>
        /// Asks WMI for the volume's key protectors of one type and returns true if at least one
        /// exists. The type is the TPM protector type for the OS volume when useTPM is set,
        /// otherwise the password type. A missing volume object or a WMI error returns false.
        /// </summary>
        private bool hasRelevantKeyProtectors(BitlockerVolumeInfo volume, bool useTPM)
        {
            bool retVal = false;
            try
            {
                ManagementObject volumeOO = getBitlockerVolumeObject(volume.DriveLetter);
                if (volumeOO != null)
                {
                    ManagementBaseObject inParams = volumeOO.GetMethodParameters("GetKeyProtectors");
                    if (volume.VolumeType == VolumeType.OSVolume && useTPM)
                    {
                        inParams["KeyProtectorType"] = 4; //TPM is set
                        ManagementBaseObject qryResults = volumeOO.InvokeMethod("GetKeyProtectors", inParams, null);
                        string[] volumeKeyProtectorIDs = (string[])qryResults["VolumeKeyProtectorID"];
                        if (volumeKeyProtectorIDs.Length != 0)
                            retVal = true;
                    }
                    else
                    {
                        inParams["KeyProtectorType"] = 3; //No TPM -> only password is set
                        ManagementBaseObject qryResults = volumeOO.InvokeMethod("GetKeyProtectors", inParams, null);
                        string[] volumeKeyProtectorIDs = (string[])qryResults["VolumeKeyProtectorID"];
                        if (volumeKeyProtectorIDs.Length != 0)
                            retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Could not get keyprotectors", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Maps each volume's display name to its protection status text. These names are the ones
        /// getBitlockerEncyptionStatus accepts in its selection list.
        /// </summary>
        public Dictionary<string, string> getVolumes()
        {
            Dictionary<string, string> dictVol = new Dictionary<string, string>();
            try
            {
                List<BitlockerVolumeInfo> volOO = getBitLockerVolumesViaWMI();

                foreach (BitlockerVolumeInfo volume in volOO)
                {
                    // Two volumes with the same display name make Add throw. The exception is
                    // caught and the entries added so far are returned.
                    dictVol.Add(volume.Name, "Status: " + volume.IsActiveState.ToString());
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to get bitlocker volumes", ex);
            }

            return dictVol;
        }

        /// <summary>
        /// Get the recovery key (password) of the operating system volume.
        /// </summary>
        public string getOSRecoveryKey()
        {
            string returnKey = string.Empty;
            try
            {
                List<BitlockerVolumeInfo> volOO = getBitLockerVolumesViaWMI();

                foreach (BitlockerVolumeInfo volume in volOO)
                {
                    if (volume.VolumeType == VolumeType.OSVolume)
                    {
                        ManagementObject CurrentVolume = getBitlockerVolumeObject(volume.DriveLetter);

                        ManagementBaseObject inParams = CurrentVolume.GetMethodParameters("GetKeyProtectors");
                        inParams["KeyProtectorType"] = 3; //No TPM -> only password is set
                        ManagementBaseObject qryResults = CurrentVolume.InvokeMethod("GetKeyProtectors", inParams, null);
                        string[] volumeKeyProtectorIDs = (string[])qryResults["VolumeKeyProtectorID"];

                        // An OS volume without a protector of this type ends the search and an
                        // empty key is returned.
                        if (volumeKeyProtectorIDs.Length == 0)
                            break;

                        // Only the first protector's numerical password is returned, even if
                        // several exist.
                        string volumeKeyProtectorID = volumeKeyProtectorIDs[0];

                        inParams = CurrentVolume.GetMethodParameters("GetKeyProtectorNumericalPassword");
                        inParams["VolumeKeyProtectorID"] = volumeKeyProtectorID;
                        qryResults = CurrentVolume.InvokeMethod("GetKeyProtectorNumericalPassword", inParams, null);
                        returnKey = qryResults["NumericalPassword"].ToString();
                        
                        //we got the relevant bitlocker volume
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to get recovery key", ex);
            }

            return returnKey;
        }

        /// <summary>
        /// Builds the volume list in two passes. First a DeviceID-to-label map from Win32_Volume,
        /// then one entry for each Win32_EncryptableVolume that has a drive letter and is not
        /// removable. Display names join the two through DeviceID. WMI errors here are not caught
        /// and go to the caller.
        /// </summary>
        private List<BitlockerVolumeInfo> getBitLockerVolumesViaWMI()
        {
            List<BitlockerVolumeInfo> enVolumes = new List<BitlockerVolumeInfo>();
            //get labels
            Dictionary<string, string> deviceID_Lable = new Dictionary<string, string>();
            using (var searcher = new ManagementObjectSearcher("Root\\CIMV2", "SELECT * FROM Win32_Volume"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string devID = queryObj.Properties["DeviceID"].Value.ToString();
                    string label = string.Empty;
                    try
                    {
                        // A null label throws on ToString and leaves the label empty, so the
                        // volume is shown by its drive letter alone.
                        label = queryObj.Properties["Label"].Value.ToString();
                    }
                    catch (Exception)
                    {
                        
                    }
                    if (!deviceID_Lable.ContainsKey(devID))
                    {
                        deviceID_Lable.Add(devID, label);
                    }
                }
            }

            // The encryption namespace is queried separately. Only volumes listed here are
            // returned, even if Win32_Volume listed more.
            using (var searcher = new ManagementObjectSearcher("Root\\CIMV2\\Security\\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    BitlockerVolumeInfo volumeInfo = new BitlockerVolumeInfo();
                    // A volume without a drive letter has a null DriveLetter and is skipped.
                    if (queryObj.Properties["DriveLetter"].Value == null)
                    {
                        continue;
                    }
                    string driveLetter = queryObj.Properties["DriveLetter"].Value.ToString();
                    volumeInfo.DriveLetter = driveLetter;

                    string deviceID = queryObj.Properties["DeviceID"].Value.ToString();

                    // Removable volumes are filtered out, so they are never selected, decrypted,
                    // enabled or monitored.
                    int volumeType = int.Parse(queryObj.Properties["VolumeType"].Value.ToString());
                    //exclude removable
                    if (volumeType != (int)VolumeType.RemovableVolume)
                    {
                        volumeInfo.DriveLetter = driveLetter;

                        string volumeName = string.Empty;
                        try
                        {
                            // Indexing a DeviceID that is not in the map throws
                            // KeyNotFoundException. The catch below then falls back to the plain
                            // drive letter.
                            if (!string.IsNullOrEmpty(deviceID_Lable[deviceID]))
                            {
                                volumeName = deviceID_Lable[deviceID] + " (" + driveLetter + ")";
                            }
                            else
                            {
                                volumeName = driveLetter;
                            }
                        }
                        catch (Exception)
                        {
                            volumeName = driveLetter;
                        }
                        volumeInfo.Name = volumeName;


                        // The raw method code becomes the enum value. Bit strength is taken from
                        // the code: 0 gives 0, codes 1, 3 and 6 give 128, every other code gives
                        // 256.
                        int cryptedMethod = int.Parse(queryObj.Properties["EncryptionMethod"].Value.ToString());
                        volumeInfo.CryptingMethod = (EncryptionMethod)cryptedMethod;
                        if (cryptedMethod == 0)
                        {
                            volumeInfo.CryptingBitRate = 0;
                        }
                        else if (cryptedMethod == 1 || cryptedMethod == 3 || cryptedMethod == 6)
                        {
                            volumeInfo.CryptingBitRate = 128;
                        }
                        else
                        {
                            volumeInfo.CryptingBitRate = 256;
                        }

                        int lockStatus = 0;
                        // InvokeMethod with an object array fills the method's output parameters
                        // back into the array, so element 0 holds the lock status after the call.
                        object[] lockStatusparam = { lockStatus };
                        queryObj.InvokeMethod("GetLockStatus", lockStatusparam);
                        volumeInfo.LockState = (LockStatus)int.Parse(lockStatusparam[0].ToString());

                        volumeInfo.IsActiveState = (ProtectionStatus)int.Parse(queryObj.Properties["ProtectionStatus"].Value.ToString());

                        int conStatus = -1;
                        int cryptPercentage = -1;
                        int eFlags = 0;
                        int wipingStatus = 0;
                        int wipingPercentage = 0;
                        int precisionFactor = 2;

                        // Assign input paramaters to variables first
                        object[] paramArray = { conStatus, cryptPercentage, eFlags, wipingStatus, wipingPercentage, precisionFactor };
                        // Invoke method
                        queryObj.InvokeMethod("GetConversionStatus", paramArray);
                        // Index 1 is the encryption percentage output and index 0 the conversion
                        // status, both written back into paramArray by the call.
                        double perc = double.Parse(paramArray[1].ToString());

                        // Example: a raw 7550 becomes 75.5. Values of 100 or less are kept as they
                        // are.
                        if (perc > 100) //For some reason when waiting for decryption we get > 100 so i use this as a fix
                        {
                            perc = perc / 100;
                        }
                        volumeInfo.CryptedInPercent = perc;

                        try
                        {
                            // A conversion status that does not parse becomes DECRYPTION_UNKNOWN
                            // rather than failing the whole list.
                            volumeInfo.ConState = (ConversionStatus)int.Parse(paramArray[0].ToString());
                        }
                        catch (Exception)
                        {
                            volumeInfo.ConState = ConversionStatus.DECRYPTION_UNKNOWN;
                        }

                        volumeInfo.Size = null;
                        volumeInfo.VolumeType = (VolumeType)volumeType;

                        enVolumes.Add(volumeInfo);
                    }
                }
            }

            return enVolumes;
        }

        /// <summary>
        /// Needs Windows Server 2012 R2 or Windows 10 or later, and at least one
        /// Win32_EncryptableVolume instance. A WMI error, such as a missing namespace, returns
        /// false.
        /// </summary>
        private bool isBitlockerAPIAvaiable()
        {
            bool avaible = false;
            try
            {
                if (OSTools.isHigherOrEqualThanWindowsVersion(OSTools.WindowsVersion.WINDOWS_VERSION_SERVER_2012_R2) ||
                    OSTools.isHigherOrEqualThanWindowsVersion(OSTools.WindowsVersion.WINDOWS_VERSION_10))
                {
                    using (var searcher = new ManagementObjectSearcher("Root\\CIMV2\\Security\\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume"))
                    {
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            //try first entry
                            avaible = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                avaible = false;
                log4.Debug("WMI call failed", ex);
            }

            return avaible;
        }

        /// <summary>
        /// Returns the first encryptable volume whose DriveLetter equals the name, or null.
        /// Convert.ToString turns a null letter into an empty string, so volumes without a letter
        /// never match a drive letter.
        /// </summary>
        private ManagementObject getBitlockerVolumeObject(string name)
        {
            ManagementObject CurrentVolume = null;
            using (var searcher = new ManagementObjectSearcher("Root\\CIMV2\\Security\\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    if (Convert.ToString(queryObj.Properties["DriveLetter"].Value) == name)
                    {
                        CurrentVolume = queryObj;
                        break;
                    }
                }
            }
            return CurrentVolume;
        }

        /// <summary>
        /// Returns false if no Win32_Tpm instance exists or the query fails.
        /// </summary>
        private bool detectTPM()
        {
            bool retVal = false;
            try
            {
                using (var searcher = new ManagementObjectSearcher("Root\\CIMV2\\Security\\MicrosoftTpm", "SELECT * FROM Win32_Tpm"))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // If several instances are returned, the last one's value wins.
                        retVal = bool.Parse(queryObj["IsEnabled_InitialValue"].ToString());
                    }
                }
            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Returns true if the password has any of the listed umlauts or ß. A null password throws
        /// inside the try and returns false.
        /// </summary>
        private bool doesPWContainsGermanSpecialChars(string pwd)
        {
            bool pwNotOk = false;
            try
            {
                // Only these seven characters are checked. Other non-English letters pass this
                // test.
                Match mSpecialLetters = Regex.Match(pwd, @"[äöüÄÖÜß]", RegexOptions.None);
                pwNotOk = mSpecialLetters.Success;
            }
            catch (Exception ex)
            {
                log4.Debug("Special Char detection failed", ex);
            }
            return pwNotOk;
        }

        /// <summary>
        /// Starts from "not ok", so a null password, whose regex call throws, is reported as
        /// failing the policy.
        /// </summary>
        private bool doesNotMeetPasswordComplexity(string pwd)
        {
            bool notOk = true;
            try
            {
                // \s is in both the upper and lower case classes, so whitespace counts for either
                // case test, and \W also matches it as a special character.
                Match mUpperCase = Regex.Match(pwd, @"[A-Z\p{Lu}\s]", RegexOptions.None);
                Match mLowerCase = Regex.Match(pwd, @"[a-z\p{Ll}\s]", RegexOptions.None);
                Match mSpecialLetters = Regex.Match(pwd, @"[^\w]", RegexOptions.None);
                //http://www.regular-expressions.info/unicode.html

                if (pwd.Length > 8 && pwd.Length < 20 && mUpperCase.Success && mLowerCase.Success && mSpecialLetters.Success)
                {
                    // Length must be 9 to 19 characters (strictly more than 8 and fewer than 20).
                    // Example: "Secret#Pass1" has 12 characters, an upper and a lower case letter
                    // and '#', so it passes.
                    notOk = false;
                }
            }
            catch (Exception ex)
            {
                log4.Debug("PW complexity test failed", ex);
            }
            return notOk;
        }

        /// <summary>
        /// Returns a short name if a fixed product display name is found in the installed program
        /// list. Any error returns an empty string, which the caller reads as nothing found.
        /// </summary>
        private string detectExternalEncryption()
        {
            string foundApp = string.Empty;
            try
            {
                // The list is read once for each value of the boolean argument. A match in either
                // list sets the result.
                foreach (var item in InstalledPrograms.GetInstalledPrograms(true))
                {
                    if (item.Value.DisplayName == "ESET Endpoint Encryption")
                    {
                        foundApp = "ESET";
                    }
                }

                foreach (var item in InstalledPrograms.GetInstalledPrograms(false))
                {
                    if (item.Value.DisplayName == "ESET Endpoint Encryption")
                    {
                        foundApp = "ESET";
                    }
                }
            }
            catch (Exception)
            {
            }
            return foundApp;
        }

        /// <summary>
        /// Returns the domain SID with relative ID 513 appended, or an empty string if there is no
        /// domain or the lookup fails.
        /// </summary>
        private string getDomainGroupSID()
        {
            string sid = string.Empty;
            try
            {
                String domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string[] sidTmp = GetDomainSecurityIdentifier(domainName).Value.Split(new[] { "-" }, StringSplitOptions.None);
                // Indexes 4 to 6 are the three sub-authorities after "S-1-5-21". Example:
                // "S-1-5-21-111-222-333" gives "S-1-5-21-111-222-333-513".
                sid = "S-1-5-21-" + sidTmp[4] + "-" + sidTmp[5] + "-" + sidTmp[6] + "-" + "513";
            }
            catch (Exception ex)
            {
                log4.Debug("No domain user sid found!", ex);
            }
            return sid;
        }

        private SecurityIdentifier GetDomainSecurityIdentifier(string domain)
        {
            var directoryEntry = new DirectoryEntry("LDAP://" + domain);
            // Binds over LDAP to the domain root named by DNS and builds the SID from the binary
            // objectSid at offset 0.
            return new SecurityIdentifier((byte[])directoryEntry.Properties["objectSid"].Value, 0);
        }

        /// <summary>
        /// Deletes the step flag so the next status call reads -1 and starts full setup again.
        /// Setup then decrypts the selected volumes and deletes the stored recovery key.
        /// </summary>
        public void resetEncryption(SensorDB db)
        {
            try
            {
                // The database passed here also replaces the instance's field, so later calls on
                // this instance use it until the next status call sets it again.
                this.db = db;
                if (this.db != null)
                {
                    //remove entry
                    if (!this.db.deleteFromDB("managedBySE"))
                    {
                        log4.Debug("Delete State failed");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Reset encryption failed", ex);
            }
        }
    }
}
