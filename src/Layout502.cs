/*
 * Converts protocol 502 configuration blobs between raw bytes and named physical values. A layout
 * is an ordered array of Field, and every offset is found by adding field sizes after a 4-byte
 * big-endian signature, so the array order is the byte format. The usual path is Validate to check
 * length and signature, then Decode to get a name-to-value dictionary. ReadXml gives a dictionary
 * parsed from XML, and Encode writes such a dictionary onto a copy of a reference blob. Decode and
 * Encode do no bounds checks of their own, so Validate is meant to run first. Same compares two
 * decoded values with a tolerance.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;

namespace NorroBex {

  /// Tipo de un campo en el blob: enteros, coma fija de 16/32 bits (F16, F32, con Scale) y float IEEE-754 (F32A).
  public enum FT { U8, I8, U16, I16, F16, U32, I32, F32, F32A }

  /// Campo de un layout 502: nombre, tipo en el blob y escala de los tipos en coma fija.
  public class Field {
    /// <summary>
    /// Key used by Decode, Encode and OffsetOf; it is matched with ordinal, case-sensitive string
    /// equality against dictionary keys and XML element names.
    /// </summary>
    public readonly string Name;
    /// <summary>
    /// Sets both the byte width, through Size, and the conversion used in Decode and Encode.
    /// </summary>
    public readonly FT Type;
    /// <summary>
    /// Only read for F16 and F32: Decode divides the raw integer by it and Encode multiplies by it
    /// before rounding. Every other type ignores it, which is why those entries pass 0. Example
    /// with scale 100: raw 2550 decodes to 25.5.
    /// </summary>
    public readonly float Scale;
    public Field(string name, FT type, float scale) { Name = name; Type = type; Scale = scale; }
    /// <summary>
    /// Width in bytes. These widths add up to every later offset and to SizeOf, so changing one
    /// type moves every field after it.
    /// </summary>
    public int Size { get { switch (Type) {
      case FT.U8: case FT.I8: return 1;
      case FT.U16: case FT.I16: case FT.F16: return 2;
      // U32, I32, F32 and F32A all fall through to here and take 4 bytes.
      default: return 4;
    } } }
  }

  /// <summary>
  /// Layouts del protocolo 502: firma uint32 seguida de los campos en orden de serialización.
  /// </summary>
  public static class Layout502 {
    /// <summary>
    /// Expected value of the first four bytes, read big-endian, for motor blobs; McConf502 passes
    /// it to Validate.
    /// </summary>
    public const uint MotorSignature = 0x83D6207Au;
    /// <summary>
    /// Expected big-endian header for blobs laid out with App; callers pass it to Validate along
    /// with that layout.
    /// </summary>
    public const uint AppSignature = 0xC29AD144u;

    /// <summary>
    /// Order is serialization order. Inserting, removing or reordering an entry shifts the offsets
    /// of all later fields and changes SizeOf, which Validate compares exactly against the blob
    /// length.
    /// </summary>
    public static readonly Field[] Motor = new[] {
      new Field("pwm_mode", FT.U8, 0),
      new Field("comm_mode", FT.U8, 0),
      new Field("motor_type", FT.U8, 0),
      new Field("sensor_mode", FT.U8, 0),
      new Field("l_current_max", FT.F32A, 0),
      new Field("l_current_min", FT.F32A, 0),
      new Field("l_in_current_max", FT.F32A, 0),
      new Field("l_in_current_min", FT.F32A, 0),
      new Field("l_abs_current_max", FT.F32A, 0),
      new Field("l_min_erpm", FT.F32A, 0),
      new Field("l_max_erpm", FT.F32A, 0),
      new Field("l_erpm_start", FT.F32A, 0),
      new Field("l_max_erpm_fbrake", FT.F32A, 0),
      new Field("l_max_erpm_fbrake_cc", FT.F32A, 0),
      new Field("l_min_vin", FT.F32A, 0),
      new Field("l_max_vin", FT.F32A, 0),
      new Field("l_battery_cut_start", FT.F32A, 0),
      new Field("l_battery_cut_end", FT.F32A, 0),
      new Field("l_slow_abs_current", FT.U8, 0),
      new Field("l_temp_fet_start", FT.F32A, 0),
      new Field("l_temp_fet_end", FT.F32A, 0),
      new Field("l_temp_motor_start", FT.F32A, 0),
      new Field("l_temp_motor_end", FT.F32A, 0),
      new Field("l_temp_accel_dec", FT.F32A, 0),
      new Field("l_min_duty", FT.F32A, 0),
      new Field("l_max_duty", FT.F32A, 0),
      new Field("l_watt_max", FT.F32A, 0),
      new Field("l_watt_min", FT.F32A, 0),
      new Field("l_current_max_scale", FT.F32A, 0),
      new Field("l_current_min_scale", FT.F32A, 0),
      new Field("l_duty_start", FT.F32A, 0),
      new Field("sl_min_erpm", FT.F32A, 0),
      new Field("sl_min_erpm_cycle_int_limit", FT.F32A, 0),
      new Field("sl_max_fullbreak_current_dir_change", FT.F32A, 0),
      new Field("sl_cycle_int_limit", FT.F32A, 0),
      new Field("sl_phase_advance_at_br", FT.F32A, 0),
      new Field("sl_cycle_int_rpm_br", FT.F32A, 0),
      new Field("sl_bemf_coupling_k", FT.F32A, 0),
      new Field("hall_table__0", FT.I8, 0),
      new Field("hall_table__1", FT.I8, 0),
      new Field("hall_table__2", FT.I8, 0),
      new Field("hall_table__3", FT.I8, 0),
      new Field("hall_table__4", FT.I8, 0),
      new Field("hall_table__5", FT.I8, 0),
      new Field("hall_table__6", FT.I8, 0),
      new Field("hall_table__7", FT.I8, 0),
      new Field("hall_sl_erpm", FT.F32A, 0),
      new Field("foc_current_kp", FT.F32A, 0),
      new Field("foc_current_ki", FT.F32A, 0),
      new Field("foc_f_sw", FT.F32A, 0),
      new Field("foc_dt_us", FT.F32A, 0),
      new Field("foc_encoder_inverted", FT.U8, 0),
      new Field("foc_encoder_offset", FT.F32A, 0),
      new Field("foc_encoder_ratio", FT.F32A, 0),
      new Field("foc_encoder_sin_gain", FT.F32A, 0),
      new Field("foc_encoder_cos_gain", FT.F32A, 0),
      new Field("foc_encoder_sin_offset", FT.F32A, 0),
      new Field("foc_encoder_cos_offset", FT.F32A, 0),
      new Field("foc_encoder_sincos_filter_constant", FT.F32A, 0),
      new Field("foc_sensor_mode", FT.U8, 0),
      new Field("foc_pll_kp", FT.F32A, 0),
      new Field("foc_pll_ki", FT.F32A, 0),
      new Field("foc_motor_l", FT.F32A, 0),
      new Field("foc_motor_ld_lq_diff", FT.F32A, 0),
      new Field("foc_motor_r", FT.F32A, 0),
      new Field("foc_motor_flux_linkage", FT.F32A, 0),
      new Field("foc_observer_gain", FT.F32A, 0),
      new Field("foc_observer_gain_slow", FT.F32A, 0),
      new Field("foc_duty_dowmramp_kp", FT.F32A, 0),
      new Field("foc_duty_dowmramp_ki", FT.F32A, 0),
      new Field("foc_openloop_rpm", FT.F32A, 0),
      new Field("foc_openloop_rpm_low", FT.F16, 1000),
      new Field("foc_d_gain_scale_start", FT.F32A, 0),
      new Field("foc_d_gain_scale_max_mod", FT.F32A, 0),
      new Field("foc_sl_openloop_hyst", FT.F16, 100),
      new Field("foc_sl_openloop_time_lock", FT.F16, 100),
      new Field("foc_sl_openloop_time_ramp", FT.F16, 100),
      new Field("foc_sl_openloop_time", FT.F16, 100),
      new Field("foc_hall_table__0", FT.U8, 0),
      new Field("foc_hall_table__1", FT.U8, 0),
      new Field("foc_hall_table__2", FT.U8, 0),
      new Field("foc_hall_table__3", FT.U8, 0),
      new Field("foc_hall_table__4", FT.U8, 0),
      new Field("foc_hall_table__5", FT.U8, 0),
      new Field("foc_hall_table__6", FT.U8, 0),
      new Field("foc_hall_table__7", FT.U8, 0),
      new Field("foc_hall_interp_erpm", FT.F32A, 0),
      new Field("foc_sl_erpm", FT.F32A, 0),
      new Field("foc_sample_v0_v7", FT.U8, 0),
      new Field("foc_sample_high_current", FT.U8, 0),
      new Field("foc_sat_comp", FT.F16, 1000),
      new Field("foc_temp_comp", FT.U8, 0),
      new Field("foc_temp_comp_base_temp", FT.F16, 100),
      new Field("foc_current_filter_const", FT.F32A, 0),
      new Field("foc_cc_decoupling", FT.U8, 0),
      new Field("foc_observer_type", FT.U8, 0),
      new Field("foc_hfi_voltage_start", FT.F32A, 0),
      new Field("foc_hfi_voltage_run", FT.F32A, 0),
      new Field("foc_hfi_voltage_max", FT.F32A, 0),
      new Field("foc_sl_erpm_hfi", FT.F32A, 0),
      new Field("foc_hfi_start_samples", FT.U16, 0),
      new Field("foc_hfi_obs_ovr_sec", FT.F32A, 0),
      new Field("foc_hfi_samples", FT.U8, 0),
      new Field("gpd_buffer_notify_left", FT.I16, 0),
      new Field("gpd_buffer_interpol", FT.I16, 0),
      new Field("gpd_current_filter_const", FT.F32A, 0),
      new Field("gpd_current_kp", FT.F32A, 0),
      new Field("gpd_current_ki", FT.F32A, 0),
      new Field("s_pid_kp", FT.F32A, 0),
      new Field("s_pid_ki", FT.F32A, 0),
      new Field("s_pid_kd", FT.F32A, 0),
      new Field("s_pid_kd_filter", FT.F32A, 0),
      new Field("s_pid_min_erpm", FT.F32A, 0),
      new Field("s_pid_allow_braking", FT.U8, 0),
      new Field("s_pid_ramp_erpms_s", FT.F32A, 0),
      new Field("p_pid_kp", FT.F32A, 0),
      new Field("p_pid_ki", FT.F32A, 0),
      new Field("p_pid_kd", FT.F32A, 0),
      new Field("p_pid_kd_filter", FT.F32A, 0),
      new Field("p_pid_ang_div", FT.F32A, 0),
      new Field("cc_startup_boost_duty", FT.F32A, 0),
      new Field("cc_min_current", FT.F32A, 0),
      new Field("cc_gain", FT.F32A, 0),
      new Field("cc_ramp_step_max", FT.F32A, 0),
      new Field("m_fault_stop_time_ms", FT.I32, 0),
      new Field("m_duty_ramp_step", FT.F32A, 0),
      new Field("m_current_backoff_gain", FT.F32A, 0),
      new Field("m_encoder_counts", FT.U32, 0),
      new Field("m_sensor_port_mode", FT.U8, 0),
      new Field("m_invert_direction", FT.U8, 0),
      new Field("m_drv8301_oc_mode", FT.U8, 0),
      new Field("m_drv8301_oc_adj", FT.U8, 0),
      new Field("m_bldc_f_sw_min", FT.F32A, 0),
      new Field("m_bldc_f_sw_max", FT.F32A, 0),
      new Field("m_dc_f_sw", FT.F32A, 0),
      new Field("m_ntc_motor_beta", FT.F32A, 0),
      new Field("m_out_aux_mode", FT.U8, 0),
      new Field("m_motor_temp_sens_type", FT.U8, 0),
      new Field("m_ptc_motor_coeff", FT.F32A, 0),
      new Field("m_hall_extra_samples", FT.U8, 0),
      new Field("si_motor_poles", FT.U8, 0),
      new Field("si_gear_ratio", FT.F32A, 0),
      new Field("si_wheel_diameter", FT.F32A, 0),
      new Field("si_battery_type", FT.U8, 0),
      new Field("si_battery_cells", FT.U8, 0),
      new Field("si_battery_ah", FT.F32A, 0),
      new Field("bms.type", FT.U8, 0),
      new Field("bms.t_limit_start", FT.F16, 100),
      new Field("bms.t_limit_end", FT.F16, 100),
      new Field("bms.soc_limit_start", FT.F16, 1000),
      new Field("bms.soc_limit_end", FT.F16, 1000),
    };

    /// <summary>
    /// Same ordering rule as Motor: the position of each entry is its place in the byte stream,
    /// with no padding between fields.
    /// </summary>
    public static readonly Field[] App = new[] {
      new Field("controller_id", FT.U8, 0),
      new Field("timeout_msec", FT.U32, 0),
      new Field("timeout_brake_current", FT.F32A, 0),
      new Field("send_can_status", FT.U8, 0),
      new Field("send_can_status_rate_hz", FT.U16, 0),
      new Field("can_baud_rate", FT.U8, 0),
      new Field("pairing_done", FT.U8, 0),
      new Field("permanent_uart_enabled", FT.U8, 0),
      new Field("shutdown_mode", FT.U8, 0),

      new Field("can_mode", FT.U8, 0),
      new Field("uavcan_esc_index", FT.U8, 0),
      new Field("uavcan_raw_mode", FT.U8, 0),
      new Field("app_to_use", FT.U8, 0),
      new Field("app_ppm_conf.ctrl_type", FT.U8, 0),
      new Field("app_ppm_conf.pid_max_erpm", FT.F32A, 0),
      new Field("app_ppm_conf.hyst", FT.F32A, 0),
      new Field("app_ppm_conf.pulse_start", FT.F32A, 0),
      new Field("app_ppm_conf.pulse_end", FT.F32A, 0),
      new Field("app_ppm_conf.pulse_center", FT.F32A, 0),
      new Field("app_ppm_conf.median_filter", FT.U8, 0),
      new Field("app_ppm_conf.safe_start", FT.U8, 0),
      new Field("app_ppm_conf.throttle_exp", FT.F32A, 0),
      new Field("app_ppm_conf.throttle_exp_brake", FT.F32A, 0),
      new Field("app_ppm_conf.throttle_exp_mode", FT.U8, 0),
      new Field("app_ppm_conf.ramp_time_pos", FT.F32A, 0),
      new Field("app_ppm_conf.ramp_time_neg", FT.F32A, 0),
      new Field("app_ppm_conf.multi_esc", FT.U8, 0),
      new Field("app_ppm_conf.tc", FT.U8, 0),
      new Field("app_ppm_conf.tc_max_diff", FT.F32A, 0),
      new Field("app_ppm_conf.max_erpm_for_dir", FT.F32A, 0),
      new Field("app_ppm_conf.smart_rev_max_duty", FT.F32A, 0),
      new Field("app_ppm_conf.smart_rev_ramp_time", FT.F32A, 0),
      new Field("app_adc_conf.ctrl_type", FT.U8, 0),
      new Field("app_adc_conf.hyst", FT.F32A, 0),
      new Field("app_adc_conf.voltage_start", FT.F32A, 0),
      new Field("app_adc_conf.voltage_end", FT.F32A, 0),
      new Field("app_adc_conf.voltage_center", FT.F32A, 0),
      new Field("app_adc_conf.voltage2_start", FT.F32A, 0),
      new Field("app_adc_conf.voltage2_end", FT.F32A, 0),
      new Field("app_adc_conf.use_filter", FT.U8, 0),
      new Field("app_adc_conf.safe_start", FT.U8, 0),
      new Field("app_adc_conf.cc_button_inverted", FT.U8, 0),
      new Field("app_adc_conf.rev_button_inverted", FT.U8, 0),
      new Field("app_adc_conf.voltage_inverted", FT.U8, 0),
      new Field("app_adc_conf.voltage2_inverted", FT.U8, 0),
      new Field("app_adc_conf.throttle_exp", FT.F32A, 0),
      new Field("app_adc_conf.throttle_exp_brake", FT.F32A, 0),
      new Field("app_adc_conf.throttle_exp_mode", FT.U8, 0),
      new Field("app_adc_conf.ramp_time_pos", FT.F32A, 0),
      new Field("app_adc_conf.ramp_time_neg", FT.F32A, 0),
      new Field("app_adc_conf.multi_esc", FT.U8, 0),
      new Field("app_adc_conf.tc", FT.U8, 0),
      new Field("app_adc_conf.tc_max_diff", FT.F32A, 0),

      new Field("app_adc_conf.update_rate_hz", FT.U16, 0),
      new Field("app_uart_baudrate", FT.U32, 0),
      new Field("app_chuk_conf.ctrl_type", FT.U8, 0),
      new Field("app_chuk_conf.hyst", FT.F32A, 0),
      new Field("app_chuk_conf.ramp_time_pos", FT.F32A, 0),
      new Field("app_chuk_conf.ramp_time_neg", FT.F32A, 0),
      new Field("app_chuk_conf.stick_erpm_per_s_in_cc", FT.F32A, 0),
      new Field("app_chuk_conf.throttle_exp", FT.F32A, 0),
      new Field("app_chuk_conf.throttle_exp_brake", FT.F32A, 0),
      new Field("app_chuk_conf.throttle_exp_mode", FT.U8, 0),
      new Field("app_chuk_conf.multi_esc", FT.U8, 0),
      new Field("app_chuk_conf.tc", FT.U8, 0),
      new Field("app_chuk_conf.tc_max_diff", FT.F32A, 0),
      new Field("app_chuk_conf.use_smart_rev", FT.U8, 0),
      new Field("app_chuk_conf.smart_rev_max_duty", FT.F32A, 0),
      new Field("app_chuk_conf.smart_rev_ramp_time", FT.F32A, 0),
      new Field("app_nrf_conf.speed", FT.U8, 0),
      new Field("app_nrf_conf.power", FT.U8, 0),
      new Field("app_nrf_conf.crc_type", FT.U8, 0),
      new Field("app_nrf_conf.retry_delay", FT.U8, 0),
      new Field("app_nrf_conf.retries", FT.I8, 0),
      new Field("app_nrf_conf.channel", FT.I8, 0),
      new Field("app_nrf_conf.address__0", FT.U8, 0),
      new Field("app_nrf_conf.address__1", FT.U8, 0),
      new Field("app_nrf_conf.address__2", FT.U8, 0),
      new Field("app_nrf_conf.send_crc_ack", FT.U8, 0),

      new Field("app_balance_conf.kp", FT.F32A, 0),
      new Field("app_balance_conf.ki", FT.F32A, 0),
      new Field("app_balance_conf.kd", FT.F32A, 0),
      new Field("app_balance_conf.hertz", FT.U16, 0),
      new Field("app_balance_conf.fault_pitch", FT.F32A, 0),
      new Field("app_balance_conf.fault_roll", FT.F32A, 0),
      new Field("app_balance_conf.fault_duty", FT.F32A, 0),
      new Field("app_balance_conf.fault_adc1", FT.F32A, 0),
      new Field("app_balance_conf.fault_adc2", FT.F32A, 0),
      new Field("app_balance_conf.fault_delay_pitch", FT.U16, 0),
      new Field("app_balance_conf.fault_delay_roll", FT.U16, 0),
      new Field("app_balance_conf.fault_delay_duty", FT.U16, 0),
      new Field("app_balance_conf.fault_delay_switch_half", FT.U16, 0),
      new Field("app_balance_conf.fault_delay_switch_full", FT.U16, 0),
      new Field("app_balance_conf.fault_adc_half_erpm", FT.U16, 0),
      new Field("app_balance_conf.tiltback_angle", FT.F32A, 0),
      new Field("app_balance_conf.tiltback_speed", FT.F32A, 0),
      new Field("app_balance_conf.tiltback_duty", FT.F32A, 0),
      new Field("app_balance_conf.tiltback_high_voltage", FT.F32A, 0),
      new Field("app_balance_conf.tiltback_low_voltage", FT.F32A, 0),
      new Field("app_balance_conf.tiltback_constant", FT.F32A, 0),
      new Field("app_balance_conf.tiltback_constant_erpm", FT.U16, 0),
      new Field("app_balance_conf.startup_pitch_tolerance", FT.F32A, 0),
      new Field("app_balance_conf.startup_roll_tolerance", FT.F32A, 0),
      new Field("app_balance_conf.startup_speed", FT.F32A, 0),
      new Field("app_balance_conf.deadzone", FT.F32A, 0),
      new Field("app_balance_conf.current_boost", FT.F32A, 0),
      new Field("app_balance_conf.multi_esc", FT.U8, 0),
      new Field("app_balance_conf.yaw_kp", FT.F32A, 0),
      new Field("app_balance_conf.yaw_ki", FT.F32A, 0),
      new Field("app_balance_conf.yaw_kd", FT.F32A, 0),
      new Field("app_balance_conf.roll_steer_kp", FT.F32A, 0),
      new Field("app_balance_conf.roll_steer_erpm_kp", FT.F32A, 0),
      new Field("app_balance_conf.brake_current", FT.F32A, 0),
      new Field("app_balance_conf.yaw_current_clamp", FT.F32A, 0),
      new Field("app_balance_conf.setpoint_pitch_filter", FT.F32A, 0),
      new Field("app_balance_conf.setpoint_target_filter", FT.F32A, 0),
      new Field("app_balance_conf.setpoint_filter_clamp", FT.F32A, 0),
      new Field("app_balance_conf.kd_pt1_frequency", FT.U16, 0),

      new Field("app_pas_conf.ctrl_type", FT.U8, 0),
      new Field("app_pas_conf.sensor_type", FT.U8, 0),
      new Field("app_pas_conf.current_scaling", FT.F16, 1000),
      new Field("app_pas_conf.pedal_rpm_start", FT.F16, 10),
      new Field("app_pas_conf.pedal_rpm_end", FT.F16, 10),
      new Field("app_pas_conf.invert_pedal_direction", FT.U8, 0),
      new Field("app_pas_conf.magnets", FT.U16, 0),
      new Field("app_pas_conf.use_filter", FT.U8, 0),
      new Field("app_pas_conf.ramp_time_pos", FT.F16, 100),
      new Field("app_pas_conf.ramp_time_neg", FT.F16, 100),
      new Field("app_pas_conf.update_rate_hz", FT.U16, 0),

      new Field("imu_conf.type", FT.U8, 0),
      new Field("imu_conf.mode", FT.U8, 0),
      new Field("imu_conf.sample_rate_hz", FT.U16, 0),
      new Field("imu_conf.accel_confidence_decay", FT.F32A, 0),
      new Field("imu_conf.mahony_kp", FT.F32A, 0),
      new Field("imu_conf.mahony_ki", FT.F32A, 0),
      new Field("imu_conf.madgwick_beta", FT.F32A, 0),
      new Field("imu_conf.rot_roll", FT.F32A, 0),
      new Field("imu_conf.rot_pitch", FT.F32A, 0),
      new Field("imu_conf.rot_yaw", FT.F32A, 0),
      new Field("imu_conf.accel_offsets__0", FT.F32A, 0),
      new Field("imu_conf.accel_offsets__1", FT.F32A, 0),
      new Field("imu_conf.accel_offsets__2", FT.F32A, 0),
      new Field("imu_conf.gyro_offsets__0", FT.F32A, 0),
      new Field("imu_conf.gyro_offsets__1", FT.F32A, 0),
      new Field("imu_conf.gyro_offsets__2", FT.F32A, 0),
      new Field("imu_conf.gyro_offset_comp_fact__0", FT.F32A, 0),
      new Field("imu_conf.gyro_offset_comp_fact__1", FT.F32A, 0),
      new Field("imu_conf.gyro_offset_comp_fact__2", FT.F32A, 0),
      new Field("imu_conf.gyro_offset_comp_clamp", FT.F32A, 0),
    };

    /// <summary>
    /// Total blob length is the 4-byte signature plus the sum of the field widths. Example: two U8
    /// fields and one F32A give 4 + 1 + 1 + 4 = 10.
    /// </summary>
    public static int SizeOf(Field[] layout) {
      return 4 + layout.Sum(f => f.Size);
    }

    /// <summary>
    /// Walks the layout, adding up widths, until the name matches.
    /// </summary>
    public static int OffsetOf(Field[] layout, string name) {
      // Starts at 4 because the signature takes bytes 0 to 3. In Motor, the first four entries are
      // U8, so OffsetOf(Motor, "l_current_max") is 4 + 4 = 8.
      int o = 4;
      // If two fields share a name, the first one wins.
      foreach (var f in layout) { if (f.Name == name) return o; o += f.Size; }
      // Unknown names throw instead of returning a sentinel, so a misspelt field name fails
      // loudly.
      throw new ArgumentException("Campo desconocido: " + name);
    }

    /// <summary>
    /// Reads four bytes most significant first; bytes 12 34 56 78 give 0x12345678. It does no
    /// bounds check, so i + 3 must lie inside the array.
    /// </summary>
    static uint U32(byte[] b, int i) { return ((uint)b[i] << 24) | ((uint)b[i+1] << 16) | ((uint)b[i+2] << 8) | b[i+3]; }
    /// <summary>
    /// Inverse of U32: writes v most significant byte first at i to i + 3.
    /// </summary>
    static void PutU32(byte[] b, int i, uint v) { b[i] = (byte)(v >> 24); b[i+1] = (byte)(v >> 16); b[i+2] = (byte)(v >> 8); b[i+3] = (byte)v; }

    /// <summary>Comprueba longitud y firma; devuelve null si válido o una descripción del fallo.</summary>
    public static string Validate(byte[] blob, Field[] layout, uint signature) {
      // A null blob is reported as a message, not as an exception.
      if (blob == null) return "sin datos";
      // The exact length is required, so a blob one byte short or long is rejected before any
      // field is read.
      int need = SizeOf(layout);
      // Checking length before the signature ensures U32 at offset 0 has four bytes to read, since
      // SizeOf is always at least 4.
      if (blob.Length != need) return "longitud " + blob.Length + " (se esperaba " + need + ")";
      uint sig = U32(blob, 0);
      // Both the signature found and the expected one are shown as 8 hex digits in the message.
      if (sig != signature) return "firma 0x" + sig.ToString("X8") + " (se esperaba 0x" + signature.ToString("X8") + ")";
      // Null means valid; any non-null string is a failure description for the caller to show.
      return null;
    }

    /// <summary>Datos medidos → valores físicos (escala aplicada).</summary>
    public static Dictionary<string,double> Decode(byte[] blob, Field[] layout) {
      // One entry per field name. The signature itself is not included.
      var vals = new Dictionary<string,double>();
      // Cursor starts just after the 4-byte signature and moves forward by each field's Size.
      int i = 4;
      foreach (var f in layout) {
        double v;
        switch (f.Type) {
          // U8 and I8 read one byte; the sbyte cast reinterprets 0xFF as -1.
          case FT.U8:  v = blob[i]; break;
          case FT.I8:  v = (sbyte)blob[i]; break;
          // Big-endian, high byte first, assembled in int arithmetic, so the result stays in 0 to
          // 65535.
          case FT.U16: v = ((blob[i] << 8) | blob[i+1]); break;
          // The short cast restores the sign: bytes FF FE give -2.
          case FT.I16: v = (short)((blob[i] << 8) | blob[i+1]); break;
          // Signed 16-bit raw value divided by Scale. Example: foc_openloop_rpm_low with scale
          // 1000 and bytes 01 F4 gives 500 / 1000 = 0.5.
          case FT.F16: v = (short)((blob[i] << 8) | blob[i+1]) / (double)f.Scale; break;
          case FT.U32: v = U32(blob, i); break;
          // Unchecked cast turns the 32-bit pattern into a signed int, so 0xFFFFFFFF becomes -1.
          case FT.I32: v = unchecked((int)U32(blob, i)); break;
          case FT.F32: v = unchecked((int)U32(blob, i)) / (double)f.Scale; break;
          // The wire bytes are already put together into a uint big-endian; BitConverter then uses
          // host byte order both to get bytes and to read them back, so the IEEE bit pattern
          // carries over on any host.
          default: { // F32A: float IEEE-754 tal cual.
            byte[] fb = BitConverter.GetBytes(U32(blob, i));
            v = BitConverter.ToSingle(fb, 0); break; }
        }
        // Indexer assignment, so if names repeat, the later field's value replaces the earlier
        // one.
        vals[f.Name] = v;
        // Advances by the field width, keeping the cursor in step with OffsetOf.
        i += f.Size;
      }
      return vals;
    }

    /// <summary>
    /// Valores físicos sobre una copia del blob de referencia; los campos sin valor
    /// conservan sus bytes. Los enteros se redondean y se saturan al rango del tipo.
    /// </summary>
    public static byte[] Encode(byte[] baseBlob, Field[] layout, IDictionary<string,double> values) {
      // Works on a clone, so the caller's reference blob is left untouched. Bytes 0 to 3, the
      // signature, are copied and never written. baseBlob must be at least SizeOf(layout) bytes
      // long, since indices are not checked.
      var blob = (byte[])baseBlob.Clone();
      int i = 4;
      foreach (var f in layout) {
        double v;
        // Fields with no entry in values keep the reference bytes. Keys that match no field are
        // ignored.
        if (values.TryGetValue(f.Name, out v)) {
          switch (f.Type) {
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4; then the value
            // saturates, so 300 gives 255 and -3 gives 0.
            case FT.U8:  blob[i] = (byte)Clamp(Math.Round(v), 0, 255); break;
            // Clamps to the signed range, then stores the two's-complement byte: -1 is stored as
            // 0xFF.
            case FT.I8:  blob[i] = (byte)(sbyte)Clamp(Math.Round(v), -128, 127); break;
            case FT.U16: Put16(blob, i, (int)Clamp(Math.Round(v), 0, 65535)); break;
            case FT.I16: Put16(blob, i, (int)Clamp(Math.Round(v), -32768, 32767)); break;
            // Scales before rounding. Example with scale 100: 12.345 becomes 1234.5, rounds to
            // 1234 and is stored as 04 D2. A value of 400 would become 40000 and saturate at
            // 32767, which decodes back as 327.67.
            case FT.F16: Put16(blob, i, (int)Clamp(Math.Round(v * f.Scale), -32768, 32767)); break;
            // Saturates to the unsigned 32-bit range before the cast, so negative inputs are
            // stored as 0.
            case FT.U32: PutU32(blob, i, (uint)Clamp(Math.Round(v), 0, 4294967295)); break;
            // Clamps to the int range, then reinterprets the signed bits as uint for PutU32; -1 is
            // written as FF FF FF FF.
            case FT.I32: PutU32(blob, i, (uint)(int)Clamp(Math.Round(v), int.MinValue, int.MaxValue)); break;
            case FT.F32: PutU32(blob, i, (uint)(int)Clamp(Math.Round(v * f.Scale), int.MinValue, int.MaxValue)); break;
            // F32A narrows the double to float, so a value may change slightly in the last digits.
            // The float's bit pattern is then written big-endian, mirroring Decode.
            default: PutU32(blob, i, unchecked((uint)BitConverter.ToInt32(BitConverter.GetBytes((float)v), 0))); break;
          }
        }
        // Advances even when no value was supplied, so later fields keep their offsets.
        i += f.Size;
      }
      return blob;
    }

    /// <summary>
    /// Saturates v into the range lo to hi; bounds are inclusive.
    /// </summary>
    static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }
    /// <summary>
    /// Writes the low 16 bits, high byte first. Negative ints come out as two's complement: -2
    /// gives FF FE.
    /// </summary>
    static void Put16(byte[] b, int i, int v) { b[i] = (byte)(v >> 8); b[i+1] = (byte)v; }

    /// <summary>XML de VESC Tool → valores numéricos por nombre de cada nodo hijo de la raíz.</summary>
    public static Dictionary<string,double> ReadXml(Stream s) {
      // Each element directly under the root gives one value, keyed by its element name, which has
      // to match a Field name for Encode to use it.
      var doc = new XmlDocument();
      // With no resolver, external DTDs and entities referenced by the file are not fetched while
      // loading.
      doc.XmlResolver = null;
      // Malformed XML throws from Load; it is not reported as a message.
      doc.Load(s);
      var root = doc.DocumentElement;
      var vals = new Dictionary<string,double>();
      // Only direct children of the root are read; nested elements are not walked.
      foreach (XmlNode n in root.ChildNodes) {
        // Comments, text and other non-element nodes are skipped.
        if (n.NodeType != XmlNodeType.Element) continue;
        double v;
        // Parses with the invariant culture, so the decimal point is always '.', whatever the
        // system locale. Values that are not numbers, such as empty or text values, are left out
        // and not stored as 0. A repeated element name keeps the last value.
        if (double.TryParse(n.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
          vals[n.Name] = v;
      }
      // May be empty when no child element holds a number.
      return vals;
    }

    /// <summary>True si ambos valores coinciden (tolerancia absoluta 1e-6 o relativa 0,2 %).</summary>
    public static bool Same(double a, double b) {
      // Absolute difference, checked against two thresholds.
      double d = Math.Abs(a - b);
      // Either the absolute test, which covers values near zero (0 and 1e-7 match), or 0.2 % of
      // the larger magnitude. Example: 1000 and 1001.5 differ by 1.5, which is within 2e-3 ×
      // 1001.5 ≈ 2.003, so they match.
      return d <= 1e-6 || d <= 2e-3 * Math.Max(Math.Abs(a), Math.Abs(b));
    }
  }
}
