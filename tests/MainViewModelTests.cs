/*
 * Exercises MainViewModel the way the windows use it, with each test building its models through
 * NewModel and its buses through Bus. Both helpers record what they build so that Dispose can shut
 * the models down before it disposes the buses. Tests that talk to devices point SelectedPort at
 * the bus's ProgramPort, then set or read slave registers directly through bus.Server. Settings,
 * profiles, slaves and history outlast a model, which is why tests build a second model and read
 * the same values back. Work done on the poll thread is awaited with SerialBus.WaitUntil and read
 * through Seen, and the log is scanned under a lock on LogLines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InsulationResistanceOnlineMonitor.ViewModels;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    /// <summary>
    /// Each job of the view model as the windows call it, against the device stand-in where the
    /// job talks to the bus. No SynchronizationContext is set, so events run inline.
    /// </summary>
    public class MainViewModelTests : IDisposable
    {
        /// <summary>
        /// Every model a test creates; Dispose shuts each one down so that its port and polling
        /// stop before any bus goes away.
        /// </summary>
        private readonly List<MainViewModel> _models = new List<MainViewModel>();
        private readonly List<SerialBus> _buses = new List<SerialBus>();

        public MainViewModelTests()
        {
            // xUnit builds a new instance of this class for each test, so this constructor clears
            // the context and the saved state again before every test.
            SynchronizationContext.SetSynchronizationContext(null);
            // Reset happens before any model is built, because a new model reads back what earlier
            // models saved, as SettingsSurviveANewModel shows.
            AppFolder.Reset();
        }

        /// <summary>
        /// The ports close before the bus goes away: closing a pty whose peer is gone can wait
        /// for ever on unsent bytes.
        /// </summary>
        public void Dispose()
        {
            foreach (var model in _models) model.Shutdown();
            foreach (var bus in _buses) bus.Dispose();
        }

        /// <summary>
        /// Creates a bus that serves the given slaves and records it for Dispose; tests open its
        /// ProgramPort and edit registers through its Server.
        /// </summary>
        private SerialBus Bus(params ModbusSlave.SlaveConfig[] slaves)
        {
            var bus = new SerialBus(slaves);
            _buses.Add(bus);
            return bus;
        }

        private MainViewModel NewModel()
        {
            var model = new MainViewModel();
            _models.Add(model);
            return model;
        }

        /// <summary>
        /// Opens the port synchronously through TryOpenPort and fails the test at once if the port
        /// does not open, so no later step runs on a closed port.
        /// </summary>
        private MainViewModel OpenModel(SerialBus bus)
        {
            var model = NewModel();
            model.SelectedPort = bus.ProgramPort;
            Assert.True(model.TryOpenPort());
            return model;
        }

        /// <summary>
        /// Takes the lock because the poll thread can add lines while a test scans them; a line
        /// matches on its exact direction and any substring of its message.
        /// </summary>
        private static bool Logged(MainViewModel model, string direction, string text)
        {
            lock (model.LogLines) return model.LogLines.Any(l => l.Direction == direction && l.Message.Contains(text));
        }

        /// <summary>
        /// Reads state the poll thread may be changing; a read that meets a change counts as not yet.
        /// </summary>
        private static bool Seen(Func<bool> condition)
        {
            // Used inside WaitUntil, so a read that throws is simply tried again on the next
            // check.
            try { return condition(); }
            catch (InvalidOperationException) { return false; }
        }

        private static DeviceProfile Profile(MainViewModel model, string profileId)
        {
            // Single throws if the id is missing or repeated, so a test fails at once on a profile
            // list it did not expect.
            return model.Profiles.Single(p => p.ProfileId == profileId);
        }

        private static int AddSlave(MainViewModel model, byte address, string profileId, params byte[] channels)
        {
            // Adds one probed slave and returns the count that AddProbedSlaves reports; in these
            // tests a slave added with no channels gets a single card.
            return model.AddProbedSlaves(new[] { new MainViewModel.ProbedSlave { Address = address, Profile = Profile(model, profileId), Channels = channels } });
        }

        [Fact]
        public void PortOpensClosesAndClosesWhenItsDeviceIsGone()
        {
            // The second Monitor argument is later read back as the type code of slave 1.
            var bus = Bus(SerialBus.Monitor(1, 3580, 0));
            var model = NewModel();
            // No device has this name, so opening fails and logs an error instead of throwing.
            model.SelectedPort = bus.ProgramPort + "-missing";
            Assert.False(model.TryOpenPort());
            Assert.True(Logged(model, "ERR", "打开串口"));

            model.SelectedPort = bus.ProgramPort;
            // The toggle opens the port in the background: IsBusy is true right after the call,
            // and the test waits for it to clear before checking the port.
            model.ExecuteTogglePort();
            Assert.True(model.IsBusy);
            SerialBus.WaitUntil(() => !model.IsBusy);
            Assert.True(model.IsPortOpen);
            Assert.True(Logged(model, "SYS", "已打开"));
            // Toggling again closes the port; the close is awaited through its log line rather
            // than through IsBusy.
            model.ExecuteTogglePort();
            SerialBus.WaitUntil(() => Logged(model, "SYS", "串口已关闭"));
            Assert.False(model.IsPortOpen);

            Assert.True(model.TryOpenPort());
            // The pty is no system serial port, so the refreshed list no longer holds it.
            model.NotifySerialPortsChanged();
            // A port that drops out of the refreshed list is closed by the model itself, and an
            // error is logged.
            Assert.False(model.IsPortOpen);
            Assert.True(Logged(model, "ERR", "已移除"));
            // A new model still selects the removed port by name, so the selection persists even
            // after the port left the list.
            Assert.Equal(bus.ProgramPort, NewModel().SelectedPort);
        }

        [Fact]
        public void LogKeepsTheNewestLinesAndClears()
        {
            var model = NewModel();
            // This self-check line is logged at construction, before the test calls anything.
            Assert.True(Logged(model, "SYS", "CRC16 自检通过"));
            for (int i = 0; i < 600; i++) model.Log("RX", "line " + i);
            Assert.Equal(500, model.LogLines.Count);
            Assert.Equal("line 599", model.LogLines.Last().Message);
            model.ClearLogCommand.Execute(null);
            Assert.Empty(model.LogLines);

            // Weights of 1 and 10 let one sum show that each command raised its own event exactly
            // once: 1 + 10 = 11.
            int requests = 0;
            model.HelpDialogRequested += () => requests++;
            model.AddSlaveDialogRequested += () => requests += 10;
            model.HelpCommand.Execute(null);
            model.AddSlaveCommand.Execute(null);
            Assert.Equal(11, requests);
        }

        [Fact]
        public async Task ProbedSlavesAreAddedByTypeCodeAndUnknownOrUsedOnesSkipped()
        {
            var bus = Bus(SerialBus.Monitor(1, 3580, 0), SerialBus.Monitor(2, 3582, 0));
            var model = OpenModel(bus);
            int? code1 = await model.TryReadDeviceTypeCodeAsync(1, CancellationToken.None);
            int? code2 = await model.TryReadDeviceTypeCodeAsync(2, CancellationToken.None);
            // An address with no slave gives null rather than an exception, while an
            // already-cancelled token throws.
            Assert.Null(await model.TryReadDeviceTypeCodeAsync(9, CancellationToken.None));
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => model.TryReadDeviceTypeCodeAsync(1, cancelled.Token));

            // An extra two-channel profile, used both for a repeated address and for a slave with
            // explicit channels.
            var twoChannels = new DeviceProfile { ProfileName = "双通道", ChannelCount = 2 };
            model.Profiles.Add(twoChannels);
            var probed = new List<MainViewModel.ProbedSlave>
            {
                new MainViewModel.ProbedSlave { Address = 1, Profile = DeviceTypeCodeResolver.ResolveProfile(model.Profiles, code1.Value) },
                new MainViewModel.ProbedSlave { Address = 2, Profile = DeviceTypeCodeResolver.ResolveProfile(model.Profiles, code2.Value) },
                new MainViewModel.ProbedSlave { Address = 9, Profile = null },
                new MainViewModel.ProbedSlave { Address = 1, Profile = twoChannels },
                new MainViewModel.ProbedSlave { Address = 3, Profile = twoChannels, Channels = new List<byte> { 0, 2, 5, 1 } }
            };
            // Three of the five entries are added: address 9 has no profile, and the second entry
            // for address 1 is refused because the first one already took that address.
            Assert.Equal(3, model.AddProbedSlaves(probed));

            // Slaves 1 and 2 each get one card on channel 0, while the list 0, 2, 5, 1 for address
            // 3 yields cards for channels 1 and 2 only, in ascending order.
            Assert.Equal(new[] { "1", "2", "3", "3" }, model.ChannelCards.Select(c => c.SlaveText));
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, model.ChannelCards.Select(c => c.Channel));
            // The card of slave 2 carries the profile that was resolved from its type code.
            Assert.Equal("MINEVIK3580C", model.ChannelCards[1].ProfileName);
            Assert.True(model.IsSlaveAddressUsed(3));
            // Addresses 1 to 3 are taken, so the first free address is 4.
            Assert.Equal(4, model.GetFirstUnusedSlaveAddress());
            model.SaveProfiles();
            // After SaveProfiles, a fresh model rebuilds all four cards from what was saved.
            Assert.Equal(4, NewModel().ChannelCards.Count);
        }

        [Fact]
        public void PollingFillsCardsJudgesMarksAbsentSlaveOfflineAndSavesHistory()
        {
            // Slave 2's value is later judged over range and alarming, and its history rows show
            // an alarm.
            var bus = Bus(SerialBus.Monitor(1, 3580, (1 << 12) | 500), SerialBus.Monitor(2, 3582, (2 << 12) | 60, 1));
            var model = NewModel();
            // Polling is refused twice, each time with a logged error: first with no open port,
            // then with an open port but no slaves.
            model.TogglePollingCommand.Execute(null);
            Assert.True(Logged(model, "ERR", "串口未打开"));
            model.SelectedPort = bus.ProgramPort;
            Assert.True(model.TryOpenPort());
            model.TogglePollingCommand.Execute(null);
            Assert.True(Logged(model, "ERR", "启动轮询失败"));
            Assert.False(model.IsPolling);

            AddSlave(model, 1, DeviceTypeCodeResolver.ProfileId3580);
            AddSlave(model, 2, DeviceTypeCodeResolver.ProfileId3580C);
            string error;
            // Sets a poll cycle of 1 second and leaves auto test off, so only reads reach the bus.
            Assert.True(model.TryApplySystemConfig("1", "60", 0, false, out error));
            model.TogglePollingCommand.Execute(null);
            Assert.True(model.IsPolling);

            var card1 = model.ChannelCards[0];
            var card2 = model.ChannelCards[1];
            // Waits until both cards have results, slave 2 is online and slave 2 has saved
            // history.
            SerialBus.WaitUntil(() => card1.HasResults && card2.HasResults && card2.IsOnline && model.History.HasRecordsForSlave(2));

            // A poll command saved while polling is read; its start has no register, so from the
            // second read on its merged group is keyed by 0x21.
            bus.Server.GetSlave(1).Holding[0x21] = 77;
            // After SaveProfiles, the running poll picks up the new register and command without a
            // restart.
            var profile1 = Profile(model, DeviceTypeCodeResolver.ProfileId3580);
            profile1.Registers.Add(new RegisterDefinition { FunctionCode = 3, Address = 0x21, DisplayName = "备用" });
            // Reads 0x20 and 0x21; only 0x21 has a register definition.
            var spare = new CommandDefinition { Name = "读备用", FunctionCode = 3, StartAddress = 0x20, RegisterCount = 2 };
            profile1.PollCommands.Add(spare);
            model.SaveProfiles();
            var target1 = card1.Target;
            // Seen retries whenever the poll thread rebuilds Results during the query.
            SerialBus.WaitUntil(() => Seen(() => target1.Results.Any(g => g.FunctionCode == 3 && g.StartAddress == 0x21 && g.Fields.Single().Value == "77")));
            // Saved elsewhere and reloaded: 0x22 is not served, so every read of the command now
            // fails and marks its field.
            var editor = NewModel();
            Profile(editor, DeviceTypeCodeResolver.ProfileId3580).PollCommands.Single(c => c.Name == spare.Name).RegisterCount = 3;
            editor.SaveProfiles();
            // ReloadProfiles takes in the second model's save while polling continues.
            model.ReloadProfiles();
            SerialBus.WaitUntil(() => Seen(() => target1.FindField(3, 0x21).IsFailed));
            // The card stays online even though one of its commands fails every cycle.
            Assert.True(card1.IsOnline);
            // Stopped before looking, so the poll thread no longer rebuilds the cards.
            model.TogglePollingCommand.Execute(null);
            Assert.False(model.IsPolling);
            SerialBus.WaitUntil(() => Logged(model, "SYS", "轮询已停止"));
            // Slave 1's first field shows the value its Monitor was given as 500 MΩ.
            Assert.Equal("500 MΩ", card1.Results[0].Fields[0].SubFieldsText);
            var measurement2 = card2.Results[0].Fields[0];
            Assert.True(measurement2.IsOverRange);
            Assert.True(measurement2.IsAlarming);
            // A successful poll fills LastUpdatedText.
            Assert.NotEqual("", card1.LastUpdatedText);

            long total;
            // Fetches the history rows for slave 2 under the 3580C profile; the three rows checked
            // below form one record, two for register 0 and one for register 7.
            var rows = model.History.GetFlatRowsByFilterPaged(null, null, 2, DeviceTypeCodeResolver.ProfileId3580C, 0, 1, 1, out total);
            Assert.Equal(new[] { "04:0000", "04:0000", "04:0007" }, rows.Select(r => r.RegisterKey));
            Assert.Equal(new[] { "阻值=60", "单位=GΩ", "报警=报警" }, rows.Select(r => r.RegisterName + "=" + r.DisplayValue));

            // Slave 2 moves to another address, so its old one stays silent.
            bus.Server.GetSlave(2).Write(0x20, 30);
            // Polling restarts with slave 2 still configured at address 2, which now never
            // answers.
            model.TogglePollingCommand.Execute(null);
            SerialBus.WaitUntil(() => !card2.IsOnline && Logged(model, "ERR", "轮询失败(从站 2"));
            // Polling is stopped again before the cards are read, for the same reason as above.
            model.TogglePollingCommand.Execute(null);
            // An offline slave has every field marked failed, while slave 1 is unaffected.
            Assert.True(card2.Results[0].Fields.All(f => f.IsFailed));
            Assert.True(card1.IsOnline);
        }

        [Fact]
        public void SystemConfigRefusesBadTextAndAppliesGoodText()
        {
            var model = NewModel();
            string error;
            // A refused call names the bad field in error and leaves AutoTestEnabled off, even
            // though true was passed.
            Assert.False(model.TryApplySystemConfig("", "5", 0, true, out error));
            Assert.Contains("轮询周期", error);
            // Cycles of 0 and 3601 seconds are both refused, while 1, 7 and 9 pass in other tests.
            Assert.False(model.TryApplySystemConfig("0", "5", 0, true, out error));
            Assert.False(model.TryApplySystemConfig("3601", "5", 0, true, out error));
            // An auto-test interval of 0 is refused even when the cycle is valid.
            Assert.False(model.TryApplySystemConfig("5", "0", 0, true, out error));
            Assert.Contains("自动测试间隔", error);
            Assert.False(model.AutoTestEnabled);

            // Surrounding spaces are trimmed before the text is stored: " 7 " becomes "7".
            Assert.True(model.TryApplySystemConfig(" 7 ", "2", 1, true, out error));
            Assert.Equal("7", model.PollCycleSecondsText);
            Assert.Equal("2", model.AutoTestIntervalText);
            Assert.Equal(1, model.AutoTestIntervalUnitIndex);
            Assert.True(model.AutoTestEnabled);
        }

        [Fact]
        public void SettingsSurviveANewModel()
        {
            var model = NewModel();
            AddSlave(model, 1, DeviceTypeCodeResolver.ProfileId3580);
            string error;
            Assert.True(model.TryApplySystemConfig("9", "3", 1, true, out error));
            // The display flag reaches existing cards at once, not only new ones.
            model.BaudRate = 19200;
            model.ShowDeviceTypeName = false;
            Assert.False(model.ChannelCards[0].ShowDeviceTypeName);
            // The first model is shut down before the second one reads the saved settings.
            model.Shutdown();

            var again = NewModel();
            Assert.Equal("9", again.PollCycleSecondsText);
            Assert.Equal("3", again.AutoTestIntervalText);
            Assert.Equal(1, again.AutoTestIntervalUnitIndex);
            Assert.True(again.AutoTestEnabled);
            Assert.Equal(19200, again.BaudRate);
            Assert.False(again.ShowDeviceTypeName);
            Assert.False(again.ChannelCards[0].ShowDeviceTypeName);
        }

        [Fact]
        public async Task CardCommandsReadWriteAndIssueTestsOnlyWhenTheDeviceIsIdle()
        {
            var bus = Bus(SerialBus.Monitor(1, 3580, (1 << 12) | 500));
            var model = OpenModel(bus);
            var profile = Profile(model, DeviceTypeCodeResolver.ProfileId3580);
            // A write command taking user input up to 1000, added to the profile before the slave
            // is added.
            var write = new CommandDefinition { Name = "写备用", FunctionCode = 6, StartAddress = 0x30, WriteMode = WriteDataMode.UserInput, UserInputMax = 1000 };
            profile.PredefinedCommands.Add(write);
            AddSlave(model, 1, DeviceTypeCodeResolver.ProfileId3580);
            var card = model.ChannelCards.Single();
            var device = bus.Server.GetSlave(1);

            // A read command fills the card's results and marks the card online.
            card.SelectedPredefinedCommand = card.PredefinedCommands.First(c => c.Name == "读取测量值");
            var result = await model.ExecuteCardCommandAsync(card);
            Assert.True(result.Success, result.Message);
            Assert.Equal("500 MΩ", card.Results.Single().Fields[0].SubFieldsText);
            Assert.True(card.IsOnline);

            card.SelectedPredefinedCommand = write;
            // 2000 is over UserInputMax, so the write is refused; 321 is then written to holding
            // register 0x30.
            card.PredefinedWriteValueText = "2000";
            Assert.False((await model.ExecuteCardCommandAsync(card)).Success);
            card.PredefinedWriteValueText = "321";
            Assert.True((await model.ExecuteCardCommandAsync(card)).Success);
            Assert.Equal(321, device.Holding[0x30]);

            var test = card.PredefinedCommands.First(c => c.SpecialType == SpecialCommandType.Test);
            card.SelectedPredefinedCommand = test;
            // Choosing value 2 for the first bit field writes 0x8002 to register 0x10 and stores 2
            // as the card's setting for that segment.
            card.CurrentBitFieldSelections[0].SelectedFieldValue = 2;
            result = await model.ExecuteCardCommandAsync(card);
            Assert.True(result.Success, result.Message);
            Assert.Equal(0x8002, device.Holding[0x10]);
            Assert.Equal(2, model.GetCardCommandSettings(1, profile.ProfileId, 0, test.Name).Single(s => s.SegmentName == "测试电压").FieldValue);
            // A second test while the first still runs is refused, both in the result and in the
            // log.
            result = await model.ExecuteCardCommandAsync(card);
            Assert.False(result.Success);
            Assert.Contains("正在测试中", result.Message);
            Assert.True(Logged(model, "ERR", "正在测试中"));

            // IssueTestCommandAsync reports outcomes instead of throwing: with no slave at 9 the
            // read fails and gives a detail text, and a non-test command is not applicable.
            var failed = await model.IssueTestCommandAsync(9, profile, test, 0x8000);
            Assert.Equal(TestIssueOutcome.ReadFailed, failed.Outcome);
            Assert.NotEmpty(failed.Detail);
            Assert.Equal(TestIssueOutcome.NotApplicable, (await model.IssueTestCommandAsync(1, profile, write, 1)).Outcome);

            // While IsBusy is set, card commands are refused.
            model.IsBusy = true;
            Assert.False((await model.ExecuteCardCommandAsync(card)).Success);
            model.IsBusy = false;
            // A slave that stops answering is marked offline.
            device.Write(0x20, 40);
            card.SelectedPredefinedCommand = card.PredefinedCommands.First(c => c.Name == "读取测量值");
            Assert.False((await model.ExecuteCardCommandAsync(card)).Success);
            Assert.False(card.IsOnline);
        }

        [Fact]
        public void AutoTestSendsTheCardsLastSegmentValuesWhilePolling()
        {
            var bus = Bus(SerialBus.Monitor(1, 3580, (1 << 12) | 500));
            var model = OpenModel(bus);
            AddSlave(model, 1, DeviceTypeCodeResolver.ProfileId3580);
            // Stores segment value 1 for slave 1's test command, which auto test later sends with
            // no card selection involved.
            model.SetCardCommandSegment(1, DeviceTypeCodeResolver.ProfileId3580, 0, "启动测试", "测试电压", 1);
            string error;
            // An interval of 1 with unit index 0, and auto test switched on.
            Assert.True(model.TryApplySystemConfig("1", "1", 0, true, out error));
            model.TogglePollingCommand.Execute(null);
            // The shortest interval is one minute.
            SerialBus.WaitUntil(() => Logged(model, "SYS", "测试已下发"), 75000);
            // Only the masked bits of register 0x10 are compared, and they hold the stored segment
            // value 1.
            Assert.Equal(1, bus.Server.GetSlave(1).Holding[0x10] & 0x1FFF);
        }

        [Fact]
        public void RemovedSlaveLeavesCardsBindingAndOptionallyHistory()
        {
            var model = NewModel();
            AddSlave(model, 1, DeviceTypeCodeResolver.ProfileId3580);
            AddSlave(model, 2, DeviceTypeCodeResolver.ProfileId3580);
            foreach (byte slave in new byte[] { 1, 2 })
            {
                // One history record per slave, so that removal can be checked address by address.
                model.History.Add(new HistoryEntry
                {
                    Timestamp = DateTime.Now, SlaveAddress = slave, DeviceTypeId = DeviceTypeCodeResolver.ProfileId3580,
                    Items = new List<RegisterHistoryItem> { new RegisterHistoryItem { RegisterKey = "04:0000", RegisterName = "阻值", DisplayValue = "1" } }
                });
            }

            // Removal shifts the list, so index 0 is slave 1 and then slave 2; true deletes slave
            // 1's history, while false keeps slave 2's.
            model.RemoveSlave(model.ChannelCards[0].Target, true);
            model.RemoveSlave(model.ChannelCards[0].Target, false);
            Assert.Empty(model.ChannelCards);
            Assert.False(model.IsSlaveAddressUsed(1));
            Assert.False(model.History.HasRecordsForSlave(1));
            Assert.True(model.History.HasRecordsForSlave(2));
            // The removal is saved, so a new model loads no cards.
            Assert.Empty(NewModel().ChannelCards);
        }

        [Fact]
        public void DeviceTypesAndCardSettingsAreSavedAndReloaded()
        {
            var model = NewModel();
            AddSlave(model, 1, DeviceTypeCodeResolver.ProfileId3580);
            int changes = 0;
            // Changing CurrentProfile raises CurrentProfileChanged once and fills the editor
            // fields from the new profile, here a register count of 2.
            model.CurrentProfileChanged += (s, e) => changes++;
            model.CurrentProfile = Profile(model, DeviceTypeCodeResolver.ProfileId3580C);
            Assert.Equal(1, changes);
            Assert.Equal("2", model.RegisterCountText);

            model.SetCardCommandSegment(1, DeviceTypeCodeResolver.ProfileId3580, 0, "启动测试", "测试电压", 1);
            var profile = Profile(model, DeviceTypeCodeResolver.ProfileId3580);
            // The profile is saved under the new name and then renamed again without saving, so
            // the reload must bring back the saved name.
            profile.ProfileName = "3580改";
            model.SaveProfiles();
            profile.ProfileName = "未保存";
            model.ReloadProfiles();

            var reloaded = Profile(model, DeviceTypeCodeResolver.ProfileId3580);
            Assert.Equal("3580改", reloaded.ProfileName);
            // After the reload the card points at the reloaded profile object, and CurrentProfile
            // keeps its id.
            Assert.Same(reloaded, model.ChannelCards[0].Profile);
            Assert.Equal(DeviceTypeCodeResolver.ProfileId3580C, model.CurrentProfile.ProfileId);

            var again = NewModel();
            Assert.Equal("3580改", Profile(again, DeviceTypeCodeResolver.ProfileId3580).ProfileName);
            Assert.Equal(1, again.GetCardCommandSettings(1, DeviceTypeCodeResolver.ProfileId3580, 0, "启动测试").Single().FieldValue);
            // A command with no stored settings gives null rather than an empty list.
            Assert.Null(again.GetCardCommandSettings(1, DeviceTypeCodeResolver.ProfileId3580, 0, "其他"));
        }

        [Fact]
        public void EditedSlaveAddressIsTakenOnlyWhenValidAndFree()
        {
            var model = NewModel();
            AddSlave(model, 1, DeviceTypeCodeResolver.ProfileId3580);
            AddSlave(model, 2, DeviceTypeCodeResolver.ProfileId3580);
            model.SetCardCommandSegment(1, DeviceTypeCodeResolver.ProfileId3580, 0, "启动测试", "测试电压", 1);
            var card = model.ChannelCards[0];

            // Hex text is accepted and shown in decimal; the change moves the address, logs it,
            // and moves the card's stored settings from address 1 to address 5.
            card.SlaveText = "0x05";
            Assert.Equal("5", card.SlaveText);
            Assert.True(model.IsSlaveAddressUsed(5));
            Assert.False(model.IsSlaveAddressUsed(1));
            lock (model.LogLines) Assert.Equal("从站地址 1 → 5", model.LogLines.Single(l => l.Direction == "SYS" && l.Message.Contains("从站地址")).Message);
            Assert.Null(model.GetCardCommandSettings(1, DeviceTypeCodeResolver.ProfileId3580, 0, "启动测试"));
            // An address already taken (2) and one out of range (300) are both refused, leaving 5
            // in place.
            card.SlaveText = "2";
            Assert.Equal("5", card.SlaveText);
            Assert.True(Logged(model, "ERR", "已被占用"));
            card.SlaveText = "300";
            Assert.Equal("5", card.SlaveText);
            // The new address and the moved settings both persist to a new model.
            var again = NewModel();
            Assert.True(again.IsSlaveAddressUsed(5));
            Assert.Equal(1, again.GetCardCommandSettings(5, DeviceTypeCodeResolver.ProfileId3580, 0, "启动测试").Single().FieldValue);
        }
    }
}
