/*
 * Turns the raw register words from one read into display fields and into a numeric cache. The
 * cache is keyed by slave, function code, address and bit-field segment. BuildRegisterLookup runs
 * first, and its dictionary is passed to both BuildResultFields and UpdateRawValueCache. Those two
 * methods consume the same words as one- or two-word registers, so the values shown and the cached
 * numbers agree. ApplyBuiltInJudgments then reads only the cache and flags fields the row already
 * holds, so it must run after UpdateRawValueCache. TryBuildWriteValue is separate: it builds the
 * single 16-bit word for a write command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 统一解读查询结果: 拼地址窗口 / 指令库查询的公共核心
    /// 支持特性: 
    /// ① ResultField.SubFields — 1/2 寄存器 BitField 位域分解
    /// ② IsOverRange (超量程) 判定
    /// ③ IsAlarming  (报警状态) 判定
    /// ④ RawValueCache 供后续判断计算
    /// </summary>
    internal static class ResultInterpreter
    {
        /// <summary>
        /// 一次性构建本次查询涉及的 (slave, fc) 对应的数据库寄存器字典,  按地址索引
        /// </summary>
        public static Dictionary<RegisterKey, RegisterDefinition> BuildRegisterLookup(byte slave, DeviceProfile profile)
        {
            var dict = new Dictionary<RegisterKey, RegisterDefinition>();
            if (profile == null || profile.Registers == null) return dict;
            foreach (var reg in profile.Registers)
            {
                if (reg == null || !reg.IsPollReadable) continue;
                // A null SupportedFunctionCodes list admits every function code, while a present
                // list drops registers whose function code it lacks.
                if (profile.SupportedFunctionCodes != null && !profile.SupportedFunctionCodes.Contains(reg.FunctionCode)) continue;
                // Keys always use segment 0 and the caller's slave. When two readable definitions
                // share a function code and address, the later one in Registers replaces the
                // earlier one.
                dict[new RegisterKey(slave, reg.FunctionCode, reg.Address, 0)] = reg;
            }
            return dict;
        }

        /// <summary>
        /// 将 raw 读到的 ushort[] 按偏移逐个解释为 ResultField
        /// 遇到以下情况特殊处理: 
        ///   1 字 BitField: 1 个 ResultField, 按位域展开 SubField
        ///   2 字 BitField: 1 个聚合 ResultField (32 位大端解释), 按位域展开 SubField
        ///   2 字 标量 (F32/U32/S32): 1 个 ResultField, aggregated 解释
        ///   字典无该地址: 不输出
        /// </summary>
        public static List<ResultField> BuildResultFields(byte slave, byte functionCode,
            ushort startAddress, ushort[] values, Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            var result = new List<ResultField>();
            if (values == null || values.Length == 0) return result;

            // skip holds the first index not yet consumed by a two-word definition. For example,
            // with start 0x0010 and a two-word definition there, skip becomes 2, so index 1
            // (0x0011) is never looked up and the next field starts at 0x0012.
            ushort skip = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (i < skip) continue;
                ushort addr = (ushort)(startAddress + i);
                // The key must use the same slave and function code that were given to
                // BuildRegisterLookup, otherwise nothing is found and no field is output.
                var key = new RegisterKey(slave, functionCode, addr, 0);
                RegisterDefinition def = null;
                if (lookup != null) lookup.TryGetValue(key, out def);

                // Branches are tested in order: one-word bit field, two-word bit field, any other
                // two-word definition (ValueMap included), then one-word scalar. A definition of
                // another length, or a two-word one whose second word lies past the end of values,
                // yields no field.
                if (def != null && def.Length == 1 && def.ValueMode == ValueMode.BitField)
                {
                    var agg = BuildBitFieldAggregated(def, values[i], false);
                    agg.Address = addr;
                    result.Add(agg);
                }
                else if (def != null && def.Length == 2 && def.ValueMode == ValueMode.BitField && i + 1 < values.Length)
                {
                    // The first word is the high half, so words 0x1234 and 0x5678 give 0x12345678.
                    uint raw32 = ((uint)values[i] << 16) | values[i + 1];
                    var agg = BuildBitFieldAggregated(def, raw32, is32: true);
                    agg.Address = addr;
                    result.Add(agg);
                    skip = (ushort)(i + 2);
                }
                else if (def != null && def.Length == 2 && i + 1 < values.Length)
                {
                    // 2 字标量 (F32/U32/S32): 用 GetRawNumeric(i) 聚合解释 =一个 ResultField
                    var f = BuildScalarField(def, values, i);
                    f.Address = addr;
                    result.Add(f);
                    skip = (ushort)(i + 2);
                }
                else if (def != null && def.Length == 1)
                {
                    var f = BuildScalarField(def, values, i);
                    f.Address = addr;
                    result.Add(f);
                }
            }
            return result;
        }

        /// <summary>
        /// 构建位域的聚合 ResultField (含展开的位域 SubField)
        /// </summary>
        private static ResultField BuildBitFieldAggregated(RegisterDefinition def, uint raw32, bool is32)
        {
            // A one-word register shows its decimal value and a two-word one shows eight hex
            // digits. With no DisplayName, the name falls back to the address, e.g. 0x001A.
            var agg = new ResultField
            {
                Channel = def.Channel,
                Name = string.IsNullOrEmpty(def.DisplayName) ? $"0x{def.Address:X4}" : def.DisplayName,
                Value = is32 ? "0x" + raw32.ToString("X8", CultureInfo.InvariantCulture) : (raw32 & 0xFFFF).ToString(CultureInfo.InvariantCulture),
                Unit = "",
                IsNumeric = false
            };
            if (def.BitFields != null && def.BitFields.Count > 0)
            {
                foreach (var bf in def.BitFields)
                {
                    // One sub-field is added per bit-field definition, in list order. The 16-bit
                    // Extract overload is used for one-word registers, so each segment is read at
                    // the register's own width.
                    int val = is32 ? bf.Extract(raw32) : bf.Extract((ushort)(raw32 & 0xFFFF));
                    agg.SubFields.Add(new ResultField
                    {
                        Channel = def.Channel,
                        Name = bf.DisplayName,
                        Value = bf.FormatValue(val),
                        Unit = "",
                        IsNumeric = false
                    });
                }
            }
            return agg;
        }

        /// <summary>
        /// 构建标量/枚举映射 ResultField
        /// </summary>
        private static ResultField BuildScalarField(RegisterDefinition def, ushort[] values, int index)
        {
            double raw = def.GetRawNumeric(values, index);
            // ValueMap is checked before Interpret, so mapped registers show text or the
            // unconverted raw number and are never marked numeric.
            if (def.ValueMode == ValueMode.ValueMap)
            {
                string txt;
                // Missing or empty mapped text falls back to the raw number in invariant format,
                // e.g. an unmapped 5 shows as "5".
                string displayed = def.TryGetMappedText(raw, out txt) && !string.IsNullOrEmpty(txt)
                    ? txt : raw.ToString(CultureInfo.InvariantCulture);
                return new ResultField
                {
                    Channel = def.Channel,
                    Name = def.DisplayName,
                    Value = displayed,
                    Unit = "",
                    IsNumeric = false
                };
            }

            double val = def.Interpret(values, index);
            return new ResultField
            {
                Channel = def.Channel, Name = def.DisplayName,
                Value = val.ToString("0.###", CultureInfo.InvariantCulture), Unit = def.Unit ?? "", IsNumeric = true
            };
        }

        /// <summary>
        /// 构建本次查询的 RawValueCache, 供后续判断计算。
        /// Key = RegisterKey; Value = double 原始数值
        /// </summary>
        public static void UpdateRawValueCache(PollTarget row, byte slave, byte functionCode,
            ushort startAddress, ushort[] values, Dictionary<RegisterKey, RegisterDefinition> lookup)
        {
            // Entries are written into row.RawValueCache and only overwritten here, never removed,
            // so keys from earlier reads stay in place.
            if (row == null || values == null || values.Length == 0) return;

            var raw = row.RawValueCache;
            for (int i = 0; i < values.Length; i++)
            {
                ushort addr = (ushort)(startAddress + i);
                RegisterDefinition def = null;
                if (lookup != null) lookup.TryGetValue(new RegisterKey(slave, functionCode, addr, 0), out def);

                if (def == null)
                {
                    // A word with no definition is still cached, as its plain value under segment
                    // 0.
                    raw[new RegisterKey(slave, functionCode, addr, 0)] = values[i];
                    continue;
                }

                if (def.ValueMode == ValueMode.BitField)
                {
                    // BitField 按位域段独立缓存
                    uint raw32;
                    int consumed;
                    // As in BuildResultFields, the first word is the high half. A two-word bit
                    // field at the last position is read from that word alone.
                    if (def.Length == 2 && i + 1 < values.Length) { raw32 = ((uint)values[i] << 16) | values[i + 1]; consumed = 2; }
                    else { raw32 = values[i]; consumed = 1; }
                    if (def.BitFields != null)
                    {
                        for (int seg = 0; seg < def.BitFields.Count; seg++)
                        {
                            // Each segment is stored under its own segment index, multiplied by
                            // its ScaleFactor. ApplyBuiltInJudgments reads these exact keys for
                            // the value and unit segments.
                            double bitVal = (def.Length == 2 ? def.BitFields[seg].Extract(raw32) : def.BitFields[seg].Extract((ushort)(raw32 & 0xFFFF))) * def.BitFields[seg].ScaleFactor;
                            raw[new RegisterKey(slave, functionCode, addr, seg)] = bitVal;
                        }
                    }
                    if (consumed == 2) i++; // 跳过第2个word(已被BitField消费)
                }
                else if (def.Length == 2 && i + 1 < values.Length)
                {
                    // 2字标量(F32/S32/U32): 用 GetRawNumeric(i) 聚合解释,  缓存到 SegIdx=0
                    // (与 BuildResultFields 的 BuildScalarField 保持一致, 保证 ResultField 显示值与 RawValueCache 一致)
                    raw[new RegisterKey(slave, functionCode, addr, 0)] = def.GetRawNumeric(values, i);
                    i++; // 跳过第2个word
                }
                else if (def.Length == 1)
                {
                    // One-word values are cached through GetRawNumeric at this index; a two-word
                    // one lacking its second word is left out, as BuildResultFields leaves it.
                    raw[new RegisterKey(slave, functionCode, addr, 0)] = def.GetRawNumeric(values, i);
                }
            }
        }

        /// <summary>
        /// 绝缘监视继电器内置判断逻辑(硬编码, 不依赖数据库):
        /// ① 测量值超量程判定(IsOverRange)
        /// ② 报警状态(IsAlarming)
        /// 使用 RawValueCache 中 BitField 缓存的逐段值 + 单位字段, 以便正确联动分析结果
        /// </summary>
        public static void ApplyBuiltInJudgments(PollTarget row, byte slave)
        {
            if (row == null || row.Profile == null) return;
            if (row.Profile.IsEditable) return; // 用户可编辑的配置不使用内置判断

            var raw = row.RawValueCache;
            // Only BitField registers with both a unit segment and a value segment are judged; the
            // others keep whatever IsOverRange they had.
            foreach (var def in row.Profile.Registers)
            {
                if (def.ValueMode != ValueMode.BitField || def.BitFields == null) continue;

                // 查找单位位域(值映射文本含 KΩ/MΩ/GΩ/TΩ)
                // 与值位域(第1个非单位位域)
                int unitSeg = -1, valueSeg = -1;
                // The unit segment is the last one whose mappings contain exactly one of the four
                // unit texts. The value segment is the first segment not recognised as a unit.
                for (int s = 0; s < def.BitFields.Count; s++)
                {
                    var bf = def.BitFields[s];
                    if (bf.Mappings != null && bf.Mappings.Any(m => m.Text == "KΩ" || m.Text == "MΩ" || m.Text == "GΩ" || m.Text == "TΩ"))
                        unitSeg = s;
                    else if (valueSeg < 0) valueSeg = s; // 第1个非单位BitField作为值位域
                }
                if (unitSeg < 0 || valueSeg < 0) continue;

                double? rawValue = null;
                int? unitCode = null;
                double tmp;
                // The value is the segment already scaled by ScaleFactor, and the unit code is
                // truncated to int.
                if (raw.TryGetValue(new RegisterKey(slave, def.FunctionCode, def.Address, valueSeg), out tmp)) rawValue = tmp;
                if (raw.TryGetValue(new RegisterKey(slave, def.FunctionCode, def.Address, unitSeg), out tmp)) unitCode = (int)tmp;

                // 找到结果字段,  后面统一决定是否 IsOverRange 标记
                ResultField field = row.FindField(def.FunctionCode, def.Address);
                if (field == null) continue;
                // Without both cached numbers the flag is cleared rather than left over from an
                // earlier read.
                if (!rawValue.HasValue || !unitCode.HasValue)
                {
                    field.IsOverRange = false;
                    continue;
                }

                // 转换为统一 GΩ(量程上限 50GΩ),  单位码: 0=KΩ 1=MΩ 2=GΩ 3=TΩ
                double valueInGiga;
                // Example: raw 500 with unit code 1 gives 0.5 and stays in range, while raw 60
                // with unit code 2 gives 60, above 50, so IsOverRange is set. An unknown unit code
                // treats the raw value as already in this unit.
                switch (unitCode.Value)
                {
                    case 0: valueInGiga = rawValue.Value / 1e6; break;
                    case 1: valueInGiga = rawValue.Value / 1e3; break;
                    case 2: valueInGiga = rawValue.Value; break;
                    case 3: valueInGiga = rawValue.Value * 1e3; break;
                    default: valueInGiga = rawValue.Value; break;
                }

                field.IsOverRange = valueInGiga > 50.0;
            }

            // 绝缘监视继电器: ②报警状态 = D0031 Bit0 (与 ① 超量程分离)。
            if (row.Profile.ProfileId == DeviceTypeCodeResolver.ProfileId3580C)
            {
                // This block runs only for the profile whose ProfileId equals the fixed string.
                // The alarm holds only when the cached value at function code 0x04, address
                // 0x0007, segment 0 equals 1 within 1e-9, and a missing entry clears it.
                double? d0031 = null;
                double d0031Tmp;
                if (raw.TryGetValue(new RegisterKey(slave, 0x04, 0x0007, 0), out d0031Tmp)) d0031 = d0031Tmp;

                ResultField measurementField = row.FindField(0x04, 0x0000);
                ResultField d0031Field = row.FindField(0x04, 0x0007);
                bool alarming = d0031.HasValue && Math.Abs(d0031.Value - 1.0) < 1e-9;
                // The same result goes to the measurement field at 0x0000 and to the 0x0007 field,
                // each only when FindField returns it.
                if (measurementField != null) measurementField.IsAlarming = alarming;
                if (d0031Field != null) d0031Field.IsAlarming = alarming;
            }
        }

        /// <summary>
        /// Produces the 16-bit word for a write command together with a detail text. On false,
        /// writeValue is 0 and detail holds the reason. FixedValue and UserInput are handled first,
        /// and every other WriteMode takes the bit-segment path.
        /// </summary>
        public static bool TryBuildWriteValue(CommandDefinition cmd, string writeValueText,
            IList<PollTarget.BitFieldSelection> selections, out ushort writeValue, out string detail)
        {
            writeValue = 0;
            detail = "";
            if (cmd == null) { detail = "未选择指令"; return false; }

            if (cmd.WriteMode == WriteDataMode.FixedValue)
            {
                writeValue = cmd.FixedValue;
                detail = "固定值";
                return true;
            }

            if (cmd.WriteMode == WriteDataMode.UserInput)
            {
                int v;
                string t = (writeValueText ?? "").Trim();
                // Text is trimmed and must parse as an invariant-culture integer within
                // UserInputMin to UserInputMax inclusive. For example, " 42 " with range 0~100
                // gives 42, while "4.2" or 101 is rejected.
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ||
                    v < cmd.UserInputMin || v > cmd.UserInputMax)
                {
                    detail = $"跳过「{cmd.Name}」: 写入值必须为 {cmd.UserInputMin}~{cmd.UserInputMax} 的整数(当前 \"{writeValueText}\")";
                    return false;
                }
                writeValue = (ushort)v;
                detail = $"用户输入值({cmd.UserInputMin}~{cmd.UserInputMax})";
                return true;
            }

            // MaskBits: 多段位域合并  writeValue = OR(segValue << StartBit)
            if (cmd.BitFieldSegments == null || cmd.BitFieldSegments.Count == 0)
            {
                detail = $"跳过「{cmd.Name}」: MaskBits 指令未配置位域段";
                return false;
            }

            writeValue = 0;
            int appliedCount = 0;
            for (int si = 0; si < cmd.BitFieldSegments.Count; si++)
            {
                var seg = cmd.BitFieldSegments[si];
                int selectedValue;
                // Selections are matched to segments by position. A segment with no selection uses
                // its first option, or 0 when it has none.
                if (selections != null && si < selections.Count)
                    selectedValue = selections[si].SelectedFieldValue;
                else if (seg.Options != null && seg.Options.Count > 0)
                    selectedValue = seg.Options[0].FieldValue;
                else
                    selectedValue = 0;

                // Each value is masked to BitCount bits, shifted and ORed in. Segments (StartBit
                // 0, BitCount 2, value 3) and (StartBit 4, BitCount 3, value 5) give 3 | (5 << 4)
                // = 0x0053, and a value of 9 in the second would be cut to 1.
                int maxVal = (1 << seg.BitCount) - 1;
                writeValue |= (ushort)((selectedValue & maxVal) << seg.StartBit);
                appliedCount++;
            }

            detail = $"多段直写 0x{writeValue:X4}({appliedCount}段)";
            return true;
        }
    }
}
