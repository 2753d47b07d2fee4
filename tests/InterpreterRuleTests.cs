using System.Collections.Generic;
using System.Linq;
using InsulationResistanceOnlineMonitor.ViewModels;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    public class InterpreterRuleTests
    {
        private static ResultField Field(ushort address, byte channel, string value)
        {
            return new ResultField { Address = address, Channel = channel, Value = value };
        }

        [Fact]
        public void BitFieldRegisterDecodesMappedSubFieldsAndCachesScaledSegments()
        {
            var profile = new DeviceProfile { SupportedFunctionCodes = new List<byte> { 4 } };
            var register = new RegisterDefinition { FunctionCode = 4, Address = 0, DisplayName = "绝缘电阻", ValueMode = ValueMode.BitField };
            register.BitFields.Add(new BitFieldDefinition { DisplayName = "阻值", StartBit = 0, BitCount = 12, ScaleFactor = 0.5 });
            var unit = new BitFieldDefinition { DisplayName = "单位", StartBit = 12, BitCount = 2 };
            unit.Mappings.Add(new ValueMapping { RawValue = 1, Text = "MΩ" });
            register.BitFields.Add(unit);
            profile.Registers.Add(register);
            ushort[] words = { (1 << 12) | 500, 9 };

            var lookup = ResultInterpreter.BuildRegisterLookup(7, profile);
            var field = Assert.Single(ResultInterpreter.BuildResultFields(7, 4, 0, words, lookup));
            Assert.Equal(new[] { "阻值", "单位" }, field.SubFields.Select(f => f.Name));
            Assert.Equal("250 MΩ", field.SubFieldsText);

            var target = new PollTarget { Profile = profile };
            ResultInterpreter.UpdateRawValueCache(target, 7, 4, 0, words, lookup);
            Assert.Equal(250.0, target.RawValueCache[new RegisterKey(7, 4, 0, 0)]);
            Assert.Equal(1.0, target.RawValueCache[new RegisterKey(7, 4, 0, 1)]);
            Assert.Equal(9.0, target.RawValueCache[new RegisterKey(7, 4, 1, 0)]);

            // A two-word register whose second word lies beyond the read gives no field and is not
            // cached, rather than failing the whole read.
            profile.Registers.Add(new RegisterDefinition { FunctionCode = 4, Address = 1, DataType = DataType.UInt32 });
            lookup = ResultInterpreter.BuildRegisterLookup(7, profile);
            Assert.Single(ResultInterpreter.BuildResultFields(7, 4, 0, words, lookup));
            var fresh = new PollTarget { Profile = profile };
            ResultInterpreter.UpdateRawValueCache(fresh, 7, 4, 0, words, lookup);
            Assert.False(fresh.RawValueCache.ContainsKey(new RegisterKey(7, 4, 1, 0)));
        }

        [Fact]
        public void WriteValueCombinesMaskBitsSegmentsAndRejectsBadInput()
        {
            var command = new CommandDefinition { Name = "启动测试", FunctionCode = 6, WriteMode = WriteDataMode.MaskBits };
            var voltage = new BitFieldSegment { Name = "测试电压", StartBit = 0, BitCount = 2 };
            var range = new BitFieldSegment { Name = "量程", StartBit = 4, BitCount = 3 };
            var start = new BitFieldSegment { Name = "启动", StartBit = 15, BitCount = 1 };
            start.Options.Add(new BitFieldOption { FieldValue = 1, Text = "启动" });
            command.BitFieldSegments = new System.Collections.ObjectModel.ObservableCollection<BitFieldSegment> { voltage, range, start };
            var selections = new List<PollTarget.BitFieldSelection>
            {
                new PollTarget.BitFieldSelection(voltage) { SelectedFieldValue = 2 },
                new PollTarget.BitFieldSelection(range) { SelectedFieldValue = 9 }
            };

            ushort value;
            string detail;
            // 9 is cut to the segment's 3 bits; the segment without a selection takes its first option.
            Assert.True(ResultInterpreter.TryBuildWriteValue(command, "", selections, out value, out detail));
            Assert.Equal(0x8012, value);

            Assert.False(ResultInterpreter.TryBuildWriteValue(new CommandDefinition { WriteMode = WriteDataMode.MaskBits }, "", null, out value, out detail));
            Assert.Contains("未配置位域段", detail);
            var input = new CommandDefinition { WriteMode = WriteDataMode.UserInput, UserInputMin = 1, UserInputMax = 255 };
            Assert.False(ResultInterpreter.TryBuildWriteValue(input, "256", null, out value, out detail));
            Assert.True(ResultInterpreter.TryBuildWriteValue(input, " 42 ", null, out value, out detail));
            Assert.Equal(42, value);
        }

        [Fact]
        public void BuiltInJudgmentsFlagOverRangeAndAlarm()
        {
            var target = new PollTarget { Profile = AppFolder.ShippedProfile(DeviceTypeCodeResolver.ProfileId3580C) };
            Apply(target, (2 << 12) | 60, 1);
            var measurement = target.FindField(4, 0);
            Assert.True(measurement.IsOverRange);
            Assert.Equal("OL", measurement.SubFieldsText);
            Assert.True(measurement.IsAlarming);
            Assert.True(target.FindField(4, 7).IsAlarming);

            Apply(target, (1 << 12) | 500, 0);
            measurement = target.FindField(4, 0);
            Assert.False(measurement.IsOverRange);
            Assert.Equal("500 MΩ", measurement.SubFieldsText);
            Assert.False(measurement.IsAlarming);
            Assert.Equal("正常", target.FindField(4, 7).SubFieldsText);

            // A user-editable type is never judged.
            target.Profile.IsEditable = true;
            Apply(target, (3 << 12) | 60, 1);
            Assert.False(target.FindField(4, 0).IsOverRange);
        }

        private static void Apply(PollTarget target, int word0, int word7)
        {
            ushort[] words = { (ushort)word0, 0, 0, 0, 0, 0, 0, (ushort)word7 };
            var lookup = ResultInterpreter.BuildRegisterLookup(1, target.Profile);
            ResultInterpreter.UpdateRawValueCache(target, 1, 4, 0, words, lookup);
            target.UpsertResult(new ResultGroup { FunctionCode = 4, StartAddress = 0, RegisterCount = 8, Fields = ResultInterpreter.BuildResultFields(1, 4, 0, words, lookup) });
            ResultInterpreter.ApplyBuiltInJudgments(target, 1);
        }

        [Fact]
        public void UpsertMergesOverlappingGroupsOfOneFunctionCode()
        {
            var target = new PollTarget();
            target.UpsertResult(new ResultGroup { CommandName = "A", FunctionCode = 3, StartAddress = 0x10, RegisterCount = 4, Fields = { Field(0x10, 0, "1"), Field(0x11, 0, "2") } });
            target.UpsertResult(new ResultGroup { CommandName = "B", FunctionCode = 3, StartAddress = 0x12, RegisterCount = 4, Fields = { Field(0x14, 0, "4"), Field(0x11, 0, "x") } });
            target.UpsertResult(new ResultGroup { CommandName = "C", FunctionCode = 4, StartAddress = 0x10, RegisterCount = 1, Fields = { Field(0x10, 0, "i") } });
            target.MarkResultFailed(ResultGroup.MakeKey(4, 0x10));

            Assert.Equal(2, target.Results.Count);
            var merged = target.Results[0];
            Assert.Equal("A (0x03 @0x0010 ×5)", merged.HeaderText);
            Assert.Equal(new[] { "1", "x", "4" }, merged.Fields.Select(f => f.Value));
            Assert.False(merged.Fields[0].IsFailed);
            Assert.True(target.FindField(4, 0x10).IsFailed);
        }

        [Fact]
        public void CardShowsOnlyItsChannelAndCommonEntries()
        {
            var profile = new DeviceProfile { ChannelCount = 2 };
            profile.PredefinedCommands.Add(new CommandDefinition { Name = "公共", Channel = 0 });
            profile.PredefinedCommands.Add(new CommandDefinition { Name = "通道1", Channel = 1 });
            profile.PredefinedCommands.Add(new CommandDefinition { Name = "通道2", Channel = 2 });
            profile.PredefinedCommands.Add(new CommandDefinition { Name = "改地址", SpecialType = SpecialCommandType.ModifySlaveAddress });
            var target = new PollTarget { Profile = profile };
            var card = new ChannelCardViewModel(target, 1);

            target.UpsertResult(new ResultGroup { FunctionCode = 3, RegisterCount = 3, Fields = { Field(0, 0, "a"), Field(1, 1, "b"), Field(2, 2, "c") } });
            Assert.Equal(new[] { "公共", "通道1" }, card.PredefinedCommands.Select(c => c.Name));
            Assert.Equal(new[] { "a", "b" }, Assert.Single(card.Results).Fields.Select(f => f.Value));
            Assert.Equal("通道 1", card.ChannelTitle);

            card.Dispose();
            target.ClearResults();
            Assert.Single(card.Results);
        }

        [Fact]
        public void CommandDefinitionForcesFunctionSixAndAddressCommandValues()
        {
            var read = new CommandDefinition { RegisterCount = 4 };
            read.FunctionCode = 6;
            Assert.Equal(1, read.RegisterCount);
            read.RegisterCount = 5;
            Assert.Equal(1, read.RegisterCount);

            var modify = new CommandDefinition { UserInputMin = 300, UserInputMax = 400 };
            modify.SpecialType = SpecialCommandType.ModifySlaveAddress;
            Assert.Equal(6, modify.FunctionCode);
            Assert.Equal(WriteDataMode.UserInput, modify.WriteMode);
            Assert.Equal(1, modify.UserInputMin);
            Assert.Equal(255, modify.UserInputMax);
            modify.FunctionCode = 3;
            modify.WriteMode = WriteDataMode.MaskBits;
            Assert.Equal(6, modify.FunctionCode);
            Assert.Equal(WriteDataMode.UserInput, modify.WriteMode);
            Assert.Contains("[修改从站地址]", modify.DisplayText);
        }

        [Fact]
        public void TypeCodeResolvesByFixedIdThenByName()
        {
            var byId = new DeviceProfile { ProfileId = DeviceTypeCodeResolver.ProfileId3580, ProfileName = "自定义" };
            var sameName = new DeviceProfile { ProfileName = "3580" };
            var byName = new DeviceProfile { ProfileName = "类型 3580B" };
            var profiles = new[] { sameName, byName, byId };

            Assert.Same(byId, DeviceTypeCodeResolver.ResolveProfile(profiles, 3580));
            Assert.Same(byName, DeviceTypeCodeResolver.ResolveProfile(profiles, 3581));
            Assert.Null(DeviceTypeCodeResolver.ResolveProfile(profiles, 3582));
            Assert.Null(DeviceTypeCodeResolver.ResolveProfile(profiles, 1234));
        }
    }
}
