/*
 * Watches the Windows System event log for entries from the 3ware driver source and reports each
 * qualifying Error or Warning entry as a failed-execution event of the agent. The first call to
 * action scans the existing System log once to decide whether that source is present, caches the
 * answer, and then attaches a fresh EntryWritten listener. Each incoming entry passes a chain of
 * text filters. The hex number after "AEN" in its message is replaced by the matching AEN_MESSAGE
 * name before the message is raised.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace QuaneVex.Agents.ThirdWareRaidEventAgent
{
    /// <summary>
    /// Agent whose action call only starts monitoring; the actual RAID reports are raised later and
    /// asynchronously from eventlog_written, not from action itself.
    /// </summary>
    [Agent("ThirdWareRaidEventAgent", "850CA532-1275-422f-A650-1CAC5310C048", true, Author = "Alex Example", Version = "1.0", CreateDate = "25.02.2010", Category = "OS")]
    public class ThirdWareRaidEventAgent : GenericAgent
    {
        /// <summary>
        /// Tri-state cache of the source check: -1 means not yet checked, 0 means no matching entry
        /// was found, 1 means one was. Once set to 0 or 1 it is never reset here, so a source whose
        /// first entry appears after the first check is not picked up.
        /// </summary>
        private int sourceExists = -1;
        /// <summary>
        /// System log instance currently carrying the listener, kept so the next action call can
        /// detach the handler from it.
        /// </summary>
        private EventLog elSystem;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ThirdWareRaidEventAgent));

        /// <summary>
        /// Matched with StartsWith in checkSource but with Contains in eventlog_written, so the
        /// live filter accepts any source name that includes this text anywhere.
        /// </summary>
        private const string SOURCE_NAME = "3wareDrv";

        public override void action()
        {

            // The scan of the whole System log runs only on the first call; later calls reuse the
            // cached result.
            if (sourceExists == -1)
            {
                sourceExists = checkSource();
            }
  
            // An absent source makes every call end here with a failure, before any listener is
            // created.
            if (sourceExists == 0)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, "No " + SOURCE_NAME + " eventlog found on machine"));
                return;
            }

            // Detaching from the previous instance keeps repeated action calls from delivering the
            // same entry to this agent twice. Removal with a new delegate works because delegates
            // compare equal by target and method.
            if (elSystem != null)
                elSystem.EntryWritten -= new EntryWrittenEventHandler(eventlog_written);

            try
            {
                elSystem = new EventLog("System");
                elSystem.EntryWritten += new EntryWrittenEventHandler(eventlog_written);
                // EntryWritten is not raised until this is set.
                elSystem.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                log4.Debug("3wareRaid error", e);
                // A failure in the constructor or the flag reports failure and skips the success
                // event, leaving elSystem as it was before the try.
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(2), Guid, "Failed to initialize System EventLog"));
                return;
            }

            FireExecuteSuccessEvent(this, new ExecuteEventArgs(ExecuteCode(1), this.Guid, "monitoring on 3ware Controller started"));
        }


        /// <summary>
        /// Runs for every entry written to the System log and decides whether it becomes a reported
        /// failure carrying a readable message.
        /// </summary>
        private void eventlog_written(object sender, EntryWrittenEventArgs e)
        {
            // The outer try swallows every exception, so a malformed entry never escapes the event
            // callback; such an entry simply produces no report.
            try
            {
                if (e.Entry.Source.Contains(SOURCE_NAME))
                {

                    log4.Debug("event received 3ware: " + e.Entry.Source + e.Entry.EntryType.ToString());

                    // Information and audit entries from the driver are ignored.
                    if (e.Entry.EntryType == EventLogEntryType.Error || e.Entry.EntryType == EventLogEntryType.Warning)
                    {

                        log4.Debug("event received 3ware with error: " + e.Entry.Source);


                        string _beschreibung = e.Entry.Message.Trim();

                        // Each of these four checks ends handling silently. Only messages that
                        // contain "AEN" and none of the excluded texts go on to be reported.
                        if (_beschreibung.Contains("0x10D"))
                            return;

                        if (_beschreibung.Contains("Failed sending request sense for AEN"))
                            return;

                        if (!_beschreibung.Contains("AEN"))
                            return;

                        if (_beschreibung.Contains("MODE_SENSE6"))
                            return;

                        try
                        {
                            if (_beschreibung.Contains("AEN"))
                            {

                                // Takes the text between the end of "AEN" and the first colon. For
                                // "Error AEN 0x0002: text" this is " 0x0002", including the
                                // leading space.
                                String substr = _beschreibung.Substring(_beschreibung.IndexOf("AEN") + 3, _beschreibung.IndexOf(":") - (_beschreibung.IndexOf("AEN") + 3));


                                // Remove(0,3) strips the space and "0x", leaving "0002", which
                                // parses as hex 2 and casts to Degraded_unit. The message then
                                // becomes "Error AEN Degraded_unit: text". A number with no enum
                                // member prints as its decimal value.
                                _beschreibung = _beschreibung.Replace(substr, " " + (AEN_MESSAGE)Int32.Parse((substr.Remove(0, 3)), NumberStyles.AllowHexSpecifier));

                            }

                        }
                        catch (Exception ex)
                        {
                            // Reached when the colon is missing or comes before "AEN", when the
                            // slice is shorter than three characters, or when the digits are not
                            // hex. The untrimmed original message is reported instead, so the
                            // entry is not lost.
                            log4.Debug("3wareRaid error", ex);
                            _beschreibung = e.Entry.Message;
                        }

                        // RAID entries use code 0, the same code as the missing-source failure in
                        // action.
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, _beschreibung));
                    }

                }

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns 1 if any existing System log entry has a source beginning with SOURCE_NAME,
        /// otherwise 0. The result feeds the sourceExists cache.
        /// </summary>
        private int checkSource()
        {
            try
            {
                EventLog myReader = new EventLog("System");
               
                // Reading stops at the first match, so a log where the driver wrote early returns
                // quickly. Otherwise every entry is enumerated.
                foreach (System.Diagnostics.EventLogEntry entry in myReader.Entries)
                {
      
                    if (entry.Source.StartsWith(SOURCE_NAME))
                    {
                        return 1;
                    }

                }
            }
            catch (Exception)
            {

            }
            // Reached both when no entry matches and when opening or reading the log throws, so an
            // unreadable log counts as an absent source.
            return 0;
        }

    }
    /// <summary>
    /// Maps the hex code parsed from an AEN message to a name; eventlog_written relies on the
    /// member's ToString for the readable text.
    /// </summary>
    public enum AEN_MESSAGE
    {
        /// <summary>
        /// Members without an explicit value count up from 0, so this block runs from queue_empty =
        /// 0 to NVRAM_data_not_preserved_over_power_fail = 99.
        /// </summary>
        queue_empty,
        Controller_reset_occurred,
        Degraded_unit,
        Controller_error_occurred,
        Rebuild_failed,
        Rebuild_completed,
        Incomplete_unit_detected,
        Initialize_completed,
        Unclean_shutdown_detected,
        Drive_timeout_detected,
        Drive_error_detected,
        Rebuild_started,
        Initialize_started,
        Unit_deleted,
        Initialize_failed,
        SMART_threshold_exceeded,
        Power_supply_reported_AC_under_range,
        Power_supply_reported_DC_out_of_range,
        Power_supply_reported_a_malfunction,
        Power_supply_predicted_malfunction,
        Battery_charge_below_threshold,
        Fan_speed_below_threshold,
        Temperature_sensor_above_threshold,
        Power_supply_removed,
        Power_supply_inserted,
        Drive_removed,
        Drive_inserted,
        Drive_bay_cover_door_was_opened,
        Drive_bay_cover_door_was_closed,
        Product_case_was_opened,
        Unit_inoperable,
        Unit_operational,
        Prepare_for_shutdown_power_off,
        Downgrade_UDMA_mode,
        Upgrade_UDMA_mode,
        Sector_repair_completed,
        Buffer_integrity_test_failed,
        Cache_flush_failed_some_data_lost,
        Drive_ECC_error_reported,
        DCB_checksum_error_detected,
        DCB_version_unsupported,
        Verify_started,
        Verify_failed,
        Verify_completed,
        Source_drive_ECC_error_overwritten,
        Source_drive_error_occurred,
        Replacement_drive_capacity_too_small,
        Verify_not_started_unit_never_initialized,
        Drive_not_supported,
        Synchronize_host_or_controller_time,
        Spare_capacity_too_small_for_some_units,
        Migration_started,
        Migration_failed,
        Migration_completed,
        Verify_fixed_data_or_parity_mismatch,
        SODIMM_not_compatible,
        SODIMM_not_detected,
        Buffer_ECC_error_corrected,
        Drive_power_on_reset_detected,
        Rebuild_paused,
        Initialize_paused,
        Verify_paused,
        Migration_paused,
        Flash_file_system_error_detected,
        Flash_file_system_repaired,
        Unit_number_assignments_lost,
        Primary_DCB_read_error_occurred,
        Backup_DCB_read_error_detected,
        Battery_voltage_is_normal,
        Battery_voltage_is_low,
        Battery_voltage_is_high,
        Battery_voltage_is_too_low,
        Battery_voltage_is_too_high,
        Battery_temperature_is_normal,
        Battery_temperature_is_low,
        Battery_temperature_is_high,
        Battery_temperature_is_too_low,
        Battery_temperature_is_too_high,
        Battery_capacity_test_started,
        Cache_synchronization_skipped,
        Battery_capacity_test_completed,
        Battery_health_check_started,
        Battery_health_check_completed,
        Battery_capacity_test_is_overdue,
        Charge_termination_voltage_is_at_high_level,
        Battery_charging_started,
        Battery_charging_completed,
        Battery_charging_fault,
        Battery_capacity_is_below_warning_level,
        Battery_capacity_is_below_error_level,
        Battery_is_present,
        Battery_is_not_present,
        Battery_is_weak,
        Battery_health_check_failed,
        Cache_synchronization_completed,
        Cache_synchronization_failed_some_data_lost,
        Redundancy_level_decreased,
        Redundancy_level_increased,
        NVRAM_data_preserved_over_power_fail,
        NVRAM_data_not_preserved_over_power_fail,
        /// <summary>
        /// Explicit 100 continues directly after 99, so no value in the first block is duplicated.
        /// </summary>
        Drive_Write_Fault = 100,
        /// <summary>
        /// Restarts numbering at 247, giving Error_occurred_during_device_discovery the value 256.
        /// </summary>
        Bad_cache_metadata_checksum = 247,
        Bad_cache_metadata_signature,
        Cache_metadata_restore_failed,
        BBU_not_found_after_power_fail,
        BBU_and_HBA_state_out_of_sync,
        Recovered_or_finished_array_membership_update,
        Handler_lockup,
        Retrying_PCI_transfer,
        queue_is_full,
        Error_occurred_during_device_discovery,
        /// <summary>
        /// Restarts at 288, so this group ends with Mixed_SAS_SATA_not_allowed_in_same_unit = 303.
        /// </summary>
        Double_degrade = 288,
        Drive_not_degraded,
        Reconstruct_error,
        Replace_not_accepted,
        Drive_capacity_too_small,
        Sector_count_not_allowed,
        No_spares_left,
        Reconstruct_Error_ALT,
        Unit_offline,
        Cannot_update_status_to_DCB,
        Invalid_configuration_for_split,
        Invalid_configuration_for_join,
        No_migration_recovery,
        No_SATA_spares,
        No_SAS_spares,
        Mixed_SAS_SATA_not_allowed_in_same_unit,
        /// <summary>
        /// Restarts at 512. Every following member counts up from here, up to Lba_Out_Of_Range =
        /// 591.
        /// </summary>
        Drive_CRC_error = 512,
        Internal_bus_CRC_error,
        Drive_ECC_Medium_error,
        Drive_TFR_readback_error,
        Drive_timeout,
        Drive_power_on_reset,
        ADP_level_2_error,
        Drive_soft_reset_failed,
        Drive_not_ready,
        Unclassified_drive_error,
        Drive_aborted_command,
        Drive_not_ready_require_Spinup,
        Port_link_error_detected,
        Port_internal_error_detected,
        Internal_Bus_CRC_error_ALT,
        PCI_bus_abort_error,
        PCI_bus_parity_error,
        Port_handler_error,
        Token_interrupt_count_error,
        PCI_bus_timeout,
        Buffer_ECC_Error_Corrected_ALT,
        Buffer_ECC_error_not_corrected,
        Xop_pool_parity_error,
        Unsupported_command_during_flash_recovery,
        Next_image_buffer_expected,
        Binary_image_architecture_ID_incompatible,
        Binary_image_no_signature_detected,
        Binary_image_checksum_error_detected,
        Binary_image_buffer_overflow_detected,
        Binary_image_SRL_incompatible,
        I2C_device_not_detected,
        I2C_transaction_aborted,
        SODIMM_parameter_s_incompatible_using_defaults,
        SODIMM_unsupported,
        I2C_clock_is_held_low_transfer_aborted,
        I2C_data_is_held_low_transfer_aborted,
        I2C_slave_device_NACKed_the_transfer,
        I2C_buffer_in_sufficient,
        SPI_transfer_status_error,
        I2C_interface_is_active,
        Lost_arbitration,
        I2C_transfer_error,
        Unit_descriptor_size_invalid,
        Unit_descriptor_size_exceeds_data_buffer,
        Invalid_value_in_unit_descriptor,
        Inadequate_disk_space_to_support_descriptor,
        Unable_to_create_data_channel_for_this_unit_descriptor,
        Unit_descriptor_specifies_a_drive_already_in_use,
        Unable_to_write_configuration_to_all_disks,
        Unit_descriptor_version_not_supported,
        Invalid_subunit_for_RAID_0_or_5,
        Too_many_unit_descriptorsMRR,
        Invalid_configuration_in_unit_descriptor,
        Invalid_LBA_offset_in_unit_descriptor,
        Invalid_stripelet_size_in_unit_descriptor,
        JBOD_unit_is_not_allowed,
        Operation_not_allowed_retained_cache_data,
        Exceeded_maximum_number_of_active_drives,
        Maximum_number_of_units_reached,
        Smart_threshold_exceeded_ALT,
        Unit_not_in_NORMAL_state,
        Invalid_drive_members,
        Converted_unit_not_supported,
        ResponseIU_status_code_EC_STATUS_BUSY,
        ResponseIU_status_code_EC_STATUS_QUEUE_FULL,
        ResponseIU_status_code_EC_STATUS_UNEXPECTED,
        IO_Hold_Error,
        No_Sense_Info_EC_SK_NO_SENSE_INFO,
        Recovered_Error_EC_SK_RECOVERED_ERROR,
        Hardware_Error_EC_SK_HARDWARE_ERROR,
        Hardware_ECC_Error_EC_SK_HARDWARE_ECC,
        Illegal_Req_EC_SK_ILLEGAL_REQ,
        Unit_Attention_EC_SK_UNIT_ATTENTION,
        Unit_Attention_Reset_EC_SK_UNIT_ATTENTION,
        Aborted_Cmd_EC_SK_ABORTED_CMD,
        Sense_Keys_Unexpected_EC_SK_UNEXPECTED,
        Unit_Attention_Mode_Page_Changed_EC_SK_UNIT_ATTENTION,
        Current_command_Write_Fault,
        Deferred_Drive_Write_Fault,
        /// <summary>
        /// Last member, value 591. A parsed code above it, or one falling in a gap between groups,
        /// shows up as a plain number in the reported text.
        /// </summary>
        Lba_Out_Of_Range
    }
}
