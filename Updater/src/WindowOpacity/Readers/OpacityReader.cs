using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Automation;
using System.Threading.Tasks;
using App.Text;
using Updater;

namespace WindowOpacity.Readers {
    sealed class OpacityReader : ReaderBase {
        private readonly Func<Process[]> processFinder;

        static readonly object SyncRoot = new object();

        internal OpacityReader() : this(ProcessLocator.GetTargetProcesses) {
        }

        internal OpacityReader(Func<Process[]> processFinder) {
            this.processFinder = processFinder;
        }

        public Task<SliderReading> ReadOpacityAsync() {
            return Task.Run(ReadCurrent);
        }

        public Task<SliderReading> SetOpacityAsync(double value) {
            return Task.Run(() => Execute(value));
        }

        private SliderReading Execute(double? value) {
            lock (SyncRoot) {
                SliderReading reading = ReadSlider(value);
                DiagnosticLog.LogStatus(value.HasValue ? StringTable.LoadText558() : StringTable.LoadText563(), reading);
                return reading;
            }
        }

        private SliderReading ReadSlider(double? value) {
            Process[] processes = new Process[0];
            try {
                processes = processFinder();
                if (processes.Length != 1) {
                    return new SliderReading {Error = processes.Length > 1 ? StringTable.mx() : StringTable.LoadText578()};
                }

                Process process = processes[0];
                DiagnosticLog.LogProcessVersion(process);
                bool isTargetApp = ProcessLocator.IsTargetProcessName(process.ProcessName);
                SliderReading reading = FindSlider(ProcessLocator.GetWindowsForProcess(process.Id), value, isTargetApp);
                if (reading != null) {
                    return reading;
                }

                if (value.HasValue && Array.Exists(ProcessLocator.TargetProcessNames,
                        name => string.Equals(name, process.ProcessName, StringComparison.OrdinalIgnoreCase))) {
                    return WindowMenuHelper.WaitForWindow(process, window => FindSlider(new[] {window}, value, false));
                }

                return new SliderReading {Error = isTargetApp ? StringTable.mY() : StringTable.LoadText578()};
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException)) {
                return new SliderReading {Error = StringTable.LoadText598()};
            }
            finally {
                foreach (Process process in processes) {
                    process.Dispose();
                }
            }
        }

        private static SliderReading FindSlider(IntPtr[] windows, double? value, bool isTargetApp) {
            List<RangeValuePattern> patterns = new List<RangeValuePattern>();
            HashSet<string> seenRuntimeIds = new HashSet<string>();
            foreach (IntPtr window in windows) {
                AutomationElement root = AutomationElement.FromHandle(window);
                Condition titled = new PropertyCondition(AutomationElement.NameProperty, StringTable.GetString1012(),
                    PropertyConditionFlags.IgnoreCase);
                if (isTargetApp) {
                    titled = new OrCondition(titled,
                        new PropertyCondition(AutomationElement.NameProperty, StringTable.my(),
                            PropertyConditionFlags.IgnoreCase));
                }

                AndCondition sliders = new AndCondition(titled,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Slider));
                foreach (AutomationElement slider in root.FindAll(TreeScope.Descendants, sliders)) {
                    if (slider.Current.IsOffscreen || !slider.Current.IsEnabled || !HasLabeledAncestor(slider)) {
                        continue;
                    }

                    string runtimeId =
                        string.Join(StringTable.mZ(),
                            slider.GetRuntimeId());
                    if (!seenRuntimeIds.Add(runtimeId) ||
                        !slider.TryGetCurrentPattern(RangeValuePattern.Pattern, out object patternObject)) {
                        continue;
                    }

                    RangeValuePattern pattern = (RangeValuePattern) patternObject;
                    if (!pattern.Current.IsReadOnly && (!isTargetApp || IsPercentSlider(slider, pattern))) {
                        patterns.Add(pattern);
                    }
                }
            }

            if (patterns.Count == 0) {
                return null;
            }

            if (patterns.Count > 1) {
                return new SliderReading {Error = StringTable.LoadText583()};
            }

            RangeValuePattern sliderPattern = patterns[0];
            RangeValuePattern.RangeValuePatternInformation state = sliderPattern.Current;

            if (state.Maximum <= state.Minimum) {
                return new SliderReading {Error = StringTable.LoadText588()};
            }

            if (value.HasValue) {
                sliderPattern.SetValue(ValueScale.ValueFromPercent(value.Value, state.Minimum, state.Maximum));
            }

            RangeValuePattern.RangeValuePatternInformation finalState = sliderPattern.Current;
            if (value.HasValue &&
                Math.Abs(finalState.Value - ValueScale.ValueFromPercent(value.Value, state.Minimum, state.Maximum)) > 0.51) {
                return new SliderReading {Error = StringTable.LoadText593()};
            }

            return new SliderReading {
                Percent = ValueScale.PercentFromValue(finalState.Value, finalState.Minimum, finalState.Maximum),
                Current = finalState.Value,
                Minimum = finalState.Minimum,
                Maximum = finalState.Maximum
            };
        }

        private static bool IsPercentSlider(AutomationElement element, RangeValuePattern pattern) {
            RangeValuePattern.RangeValuePatternInformation state = pattern.Current;
            if (state.Minimum != 0 || state.Maximum < 100) {
                return false;
            }

            if (element.Current.Name.EndsWith(StringTable.mz(), StringComparison.OrdinalIgnoreCase)
                || string.Equals((element.Current.HelpText ?? StringTable.LazyString14()).Trim(), StringTable.NA(),
                    StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out object valuePatternObject)) {
                return false;
            }

            string displayValue = (((ValuePattern) valuePatternObject).Current.Value ?? StringTable.LazyString14()).Trim();
            if (!displayValue.EndsWith(StringTable.NA(), StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            string numberText = displayValue.Substring(0, displayValue.Length - 2).Trim();
            return
                (double.TryParse(numberText, NumberStyles.Float, CultureInfo.CurrentCulture,
                     out double parsedValue)
                 || double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture,
                     out parsedValue))
                && Math.Abs(parsedValue - state.Value) <= 0.51;
        }

        private static bool HasLabeledAncestor(AutomationElement element) {
            for (int depth = 0; depth < 10 && element != null; depth++) {
                string displayText = element.Current.Name ?? StringTable.LazyString14();
                if (displayText.IndexOf(StringTable.ma(), StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }

                element = TreeWalker.ControlViewWalker.GetParent(element);
            }

            return false;
        }

        private SliderReading ReadCurrent() {
            return Execute(null);
        }
    }
}
