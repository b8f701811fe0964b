/*
 * Holds one room's record as read from or written to JSON, and has no logic of its own. Each
 * property is bound to a snake_case key by its JsonProperty attribute, so renaming a property is
 * harmless but changing a key string breaks the binding. Numeric and boolean values are nullable,
 * so a missing or null key stays null instead of turning into 0 or false. String and list
 * properties likewise stay null when their key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrariVia
{
    /// <summary>
    /// Public settable properties and the implicit parameterless constructor let Newtonsoft.Json
    /// fill an instance directly and write it back under the same keys.
    /// </summary>
    public class RoomCalculationData
    {
        /// <summary>
        /// Unlike the other numbers, Id is a plain int, so a record without an id key reads as 0
        /// and cannot be told apart from a real 0.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("internal_number")]
        public string InternalNumber { get; set; }

        /// <summary>
        /// Kept as plain text; nothing in this class checks it or the level name against anything.
        /// </summary>
        [JsonProperty("revit_space_unique_id")]
        public string RevitSpaceUniqueId { get; set; }

        [JsonProperty("revit_level_name")]
        public string RevitLevelName { get; set; }

        [JsonProperty("revit_department")]
        public string RevitDepartment { get; set; }

        [JsonProperty("revit_sync_status")]
        public string RevitSyncStatus { get; set; }

        // Area
        [JsonProperty("area")]
        public double? Area { get; set; }

        /// <summary>
        /// Like Area, a missing height stays null, so any arithmetic on it has to handle null
        /// first.
        /// </summary>
        [JsonProperty("room_height")]
        public double? RoomHeight { get; set; }

        // Zone data
        [JsonProperty("zone_names")]
        public List<string> ZoneNames { get; set; }

        // AHU data
        [JsonProperty("ahu_names")]
        public List<string> AhuNames { get; set; }

        /// <summary>
        /// A single string, separate from the two name lists above; any of the three may be null on
        /// its own.
        /// </summary>
        [JsonProperty("zone_room_name")]
        public string ZoneRoomName { get; set; }

        // ASHRAE Properties
        [JsonProperty("function_or_space")]
        public string FunctionOrSpace { get; set; }

        /// <summary>
        /// The category name and each limit below it are nullable on their own, so a record may
        /// carry a category with only some of its limits, or limits with no category.
        /// </summary>
        [JsonProperty("hcai_category_name")]
        public string HcaiCategoryName { get; set; }

        [JsonProperty("hcai_outdoor_ach")]
        public double? HcaiOutdoorAch { get; set; }

        [JsonProperty("hcai_total_ach")]
        public double? HcaiTotalAch { get; set; }

        [JsonProperty("hcai_air_balance")]
        public string HcaiAirBalance { get; set; }

        /// <summary>
        /// The minimum and maximum temperature and humidity pairs are independent values; nothing
        /// here enforces min ≤ max.
        /// </summary>
        [JsonProperty("hcai_min_temp_f")]
        public double? HcaiMinTempF { get; set; }

        [JsonProperty("hcai_max_temp_f")]
        public double? HcaiMaxTempF { get; set; }

        [JsonProperty("hcai_min_rh_percent")]
        public double? HcaiMinRhPercent { get; set; }

        [JsonProperty("hcai_max_rh_percent")]
        public double? HcaiMaxRhPercent { get; set; }

        /// <summary>
        /// bool? gives three states: true, false, and null when the key is missing or null.
        /// </summary>
        [JsonProperty("hcai_exhaust_direct")]
        public bool? HcaiExhaustDirect { get; set; }

        [JsonProperty("hcai_recirculation_allowed")]
        public bool? HcaiRecirculationAllowed { get; set; }

        /// <summary>
        /// The four override values are nullable; null only means that no value arrived.
        /// </summary>
        [JsonProperty("cooling_db_f_override")]
        public double? CoolingDbFOverride { get; set; }

        [JsonProperty("cooling_rh_percent_override")]
        public double? CoolingRhPercentOverride { get; set; }

        [JsonProperty("heating_db_f_override")]
        public double? HeatingDbFOverride { get; set; }

        [JsonProperty("heating_rh_percent_override")]
        public double? HeatingRhPercentOverride { get; set; }

        [JsonProperty("occupancy_category_name")]
        public string OccupancyCategoryName { get; set; }

        /// <summary>
        /// The two rate fields and the occupancy count are stored as received; nothing here derives
        /// one from another.
        /// </summary>
        [JsonProperty("people_outdoor_air_rate")]
        public double? PeopleOutdoorAirRate { get; set; }

        [JsonProperty("area_outdoor_air_rate")]
        public double? AreaOutdoorAirRate { get; set; }

        [JsonProperty("expected_occupancy")]
        public int? ExpectedOccupancy { get; set; }

        // Calculation Results
        [JsonProperty("cooling_load_cfm")]
        public double? CoolingLoadCfm { get; set; }

        [JsonProperty("heating_load_cfm")]
        public double? HeatingLoadCfm { get; set; }

        [JsonProperty("project_default_supply_air_per_area")]
        public double? ProjectDefaultSupplyAirPerArea { get; set; }

        [JsonProperty("project_cfm")]
        public double? ProjectCfm { get; set; }

        [JsonProperty("hcai_outdoor_ach_cfm")]
        public double? HcaiOutdoorAchCfm { get; set; }

        [JsonProperty("hcai_total_ach_cfm")]
        public double? HcaiTotalAchCfm { get; set; }

        [JsonProperty("hcai_minimum_exhaust_air_cfm")]
        public double? HcaiMinimumExhaustAirCfm { get; set; }

        [JsonProperty("exhaust_category_name")]
        public string ExhaustCategoryName { get; set; }

        /// <summary>
        /// The density is a double, while both occupant counts are int?, so the counts hold whole
        /// numbers only.
        /// </summary>
        [JsonProperty("occupancy_density_per_1000_sf")]
        public double? OccupancyDensityPer1000Sf { get; set; }

        [JsonProperty("number_of_occupants")]
        public int? NumberOfOccupants { get; set; }

        [JsonProperty("actual_number_of_occupants")]
        public int? ActualNumberOfOccupants { get; set; }

        [JsonProperty("exhaust_air_rate_cfm_per_sf")]
        public double? ExhaustAirRateCfmPerSf { get; set; }

        [JsonProperty("exhaust_air_rate_cfm_per_unit")]
        public double? ExhaustAirRateCfmPerUnit { get; set; }

        [JsonProperty("exhaust_units")]
        public int? ExhaustUnits { get; set; }

        [JsonProperty("minimum_ea_cfm")]
        public double? MinimumEaCfm { get; set; }

        [JsonProperty("ashrae_outside_airflow_cfm")]
        public double? AshraeOutsideAirflowCfm { get; set; }

        [JsonProperty("calculated_outdoor_air_cfm")]
        public double? CalculatedOutdoorAirCfm { get; set; }

        /// <summary>
        /// Supply, return and exhaust each come as a triple of value, required value and source
        /// string, all nullable and independent of one another.
        /// </summary>
        [JsonProperty("supply_airflow")]
        public double? SupplyAirflow { get; set; }

        [JsonProperty("required_supply_airflow")]
        public double? RequiredSupplyAirflow { get; set; }

        [JsonProperty("supply_airflow_source")]
        public string SupplyAirflowSource { get; set; }

        [JsonProperty("return_airflow")]
        public double? ReturnAirflow { get; set; }

        [JsonProperty("required_return_airflow")]
        public double? RequiredReturnAirflow { get; set; }

        [JsonProperty("return_airflow_source")]
        public string ReturnAirflowSource { get; set; }

        [JsonProperty("exhaust_airflow")]
        public double? ExhaustAirflow { get; set; }

        [JsonProperty("required_exhaust_airflow")]
        public double? RequiredExhaustAirflow { get; set; }

        [JsonProperty("exhaust_airflow_source")]
        public string ExhaustAirflowSource { get; set; }

        /// <summary>
        /// Review status and balance type are free strings; any text in the JSON is accepted as is.
        /// </summary>
        [JsonProperty("air_balance_review_status")]
        public string AirBalanceReviewStatus { get; set; }

        [JsonProperty("air_balance_type")]
        public string AirBalanceType { get; set; }

        [JsonProperty("air_balance_cfm")]
        public double? AirBalanceCfm { get; set; }

        /// <summary>
        /// Under Newtonsoft's default settings, JSON keys not declared in this class are ignored on
        /// read rather than raising an error.
        /// </summary>
        [JsonProperty("infiltration_ach")]
        public double? InfiltrationAch { get; set; }
    }
}
