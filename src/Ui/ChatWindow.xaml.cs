/*
 * Hosts the chat UI while the conversation itself runs on thread-pool tasks. The constructor wires
 * ChatAgent callbacks that marshal back to the UI thread, restores the saved chat and fills the
 * sessions, skills and settings panels. Send turns the typed text plus any pending attachments
 * into content blocks, then asks the agent on a worker; _cts doubles as the busy flag that keeps a
 * second request, a new chat or a session switch from starting meanwhile. Attachments come from
 * files, a screen-region capture or the Revit selection and wait in _pending until sent, while
 * dictation records into memory and appends the transcript to the input box.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NAudio.Utils;
using NAudio.Wave;
using SELTERO.Addin.Services;

namespace SELTERO.Addin.Ui
{
    /// <summary>
    /// The chat window. The conversation runs in ChatAgent off the UI thread; every Revit access
    /// goes through RevitApiHandler; results come back through the Dispatcher.
    /// </summary>
    public partial class ChatWindow : Window
    {
        private readonly RevitApiHandler _api;
        private readonly Config _cfg;
        private readonly ChatAgent _agent;
        /// <summary>
        /// Each entry is a ready content block and its chip label; Send copies the blocks into the
        /// next message and then empties the list.
        /// </summary>
        private readonly List<(JsonObject block, string display)> _pending = new List<(JsonObject, string)>();
        /// <summary>
        /// Non-null exactly while a request is running; SetBusy(false) resets it, which re-enables
        /// sending and chat switching.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Last heartbeat line reported by RevitApiHandler; shown in the status bar until the
        /// current request ends.
        /// </summary>
        private string _heartbeat;
        /// <summary>
        /// Recording state: created in OnMic and disposed in Transcribe once recording has stopped.
        /// </summary>
        private WaveInEvent _mic;
        private MemoryStream _wav;
        private WaveFileWriter _wavWriter;

        public ChatWindow(Autodesk.Revit.UI.UIDocument uidoc, Autodesk.Revit.DB.Document doc, RevitApiHandler api)
        {
            InitializeComponent();
            _api = api;
            _cfg = Config.Load();
            // ConfirmWrite is called from the worker thread and uses the blocking
            // Dispatcher.Invoke, so the agent waits for the Yes/No answer before running the tool;
            // the other callbacks only queue UI updates and do not block.
            _agent = new ChatAgent(_cfg, api)
            {
                ConfirmWrite = (name, input) => Dispatcher.Invoke(() => MessageBox.Show(this,
                    $"Allow the AI to run {name}?\n\n{input.ToJsonString(new JsonSerializerOptions { WriteIndented = true })}",
                    "Change the model", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes),
                OnReasoning = text => Ui(() =>
                {
                    reasoning_text.Visibility = Visibility.Visible;
                    // Reasoning text arrives in pieces and is appended; SetBusy clears it at the
                    // start and end of each request.
                    reasoning_text.Text += text;
                }),
                OnToolResult = (name, input, result) => Ui(() => AddBubble("Tool", $"{name} {ContextAdvisor.Clip(input.ToJsonString(), 200)}\n-> {ContextAdvisor.Clip(result.ToJsonString(), 300)}")),
            };
            // Heartbeats can arrive from any thread, so the field is written on the UI thread
            // only.
            _api.OnHeartbeat = line => Ui(() => { _heartbeat = line; UpdateStatus(); });

            // A load error is reported and the agent keeps the messages it started with; saved
            // messages replace them only when loading succeeded and returned some.
            var (messages, _, error) = ChatHistory.Load();
            if (error != null) AddBubble("Error", "The last chat could not be restored: " + error);
            else if (messages != null) _agent.Messages = messages;
            ShowConversation();
            SkillCatalog.LoadCustom();
            BuildSkills();
            RefreshSessions();
            ShowSettings();
            UpdateStatus();
        }

        /// <summary>
        /// BeginInvoke queues without waiting, so worker threads never stall on the UI; actions
        /// queued at the same priority run in the order they were queued.
        /// </summary>
        private void Ui(Action action) => Dispatcher.BeginInvoke(action);

        // ---- conversation ----

        private static readonly Dictionary<string, Color> BubbleColors = new Dictionary<string, Color>
        {
            ["You"] = Color.FromRgb(0xE3, 0xEE, 0xFB), ["Assistant"] = Color.FromRgb(0xF4, 0xF4, 0xF4),
            ["Tool"] = Color.FromRgb(0xFF, 0xF8, 0xE1), ["Error"] = Color.FromRgb(0xFD, 0xE2, 0xE2),
        };

        /// <summary>
        /// Each bubble is a read-only TextBox so its text can be selected and copied; a speaker
        /// with no entry in BubbleColors, such as "License", gets a white background.
        /// </summary>
        private void AddBubble(string who, string text)
        {
            messages_panel.Children.Add(new TextBox
            {
                Text = who + ": " + text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 0, 6),
                Background = new SolidColorBrush(BubbleColors.TryGetValue(who, out Color c) ? c : Colors.White),
            });
            conversation_scroll.ScrollToEnd();
        }

        /// <summary>
        /// Rebuilds the whole panel from _agent.Messages. Any role other than "user" is labelled
        /// Assistant; string content gives one bubble, array content one bubble per text, image or
        /// tool_use block, and other block types give none.
        /// </summary>
        private void ShowConversation()
        {
            messages_panel.Children.Clear();
            foreach (JsonObject m in _agent.Messages.OfType<JsonObject>())
            {
                string who = m["role"]?.GetValue<string>() == "user" ? "You" : "Assistant";
                if (m["content"] is JsonValue v) { AddBubble(who, v.GetValue<string>()); continue; }
                foreach (JsonObject b in (m["content"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    string type = b["type"]?.GetValue<string>();
                    if (type == "text") AddBubble(who, b["text"]?.GetValue<string>() ?? "");
                    else if (type == "image") AddBubble(who, "[image]");
                    else if (type == "tool_use") AddBubble("Tool", b["name"]?.GetValue<string>() + " " + ContextAdvisor.Clip(b["input"]?.ToJsonString() ?? "", 200));
                }
            }
        }

        private void OnInputKey(object sender, KeyEventArgs e)
        {
            // Shift+Enter is not handled here and is left to the text box; plain Enter sends.
            if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
            e.Handled = true;
            Send();
        }

        private void OnSend(object sender, RoutedEventArgs e) => Send();

        private void OnStop(object sender, RoutedEventArgs e) => _cts?.Cancel();

        private void Send()
        {
            string text = (input_box.Text ?? "").Trim();
            // Ignored while a request runs, or when there is neither text nor an attachment; an
            // attachment alone is enough to send.
            if (_cts != null || (text.Length == 0 && _pending.Count == 0)) return;
            // Sending needs either saved authentication or a key from TrialService.
            if (!_cfg.HasAuth && TrialService.OnlineApiKey == null)
            {
                AddBubble("Error", "Enter your API key (or a gateway) in Settings first.");
                settings_expander.IsExpanded = true;
                return;
            }
            var blocks = new JsonArray();
            if (text.Length > 0) blocks.Add(new JsonObject { ["type"] = "text", ["text"] = text });
            // Each block is cloned, so the new array holds its own copy rather than the object
            // kept in _pending.
            foreach (var p in _pending) blocks.Add(p.block.DeepClone());
            // For text "Check walls" with one attachment labelled "plan.png", the user's bubble
            // reads "Check walls\n[plan.png]".
            string shown = text + string.Concat(_pending.Select(p => "\n[" + p.display + "]"));
            input_box.Clear();
            _pending.Clear();
            RefreshPending();
            SetBusy(true);
            // The worker keeps the local cts, so its token stays valid after SetBusy(false) has
            // nulled the field.
            var cts = _cts = new CancellationTokenSource();
            Task.Run(() =>
            {
                try
                {
                    // The advice runs before the question is shown or sent. Accepting compacts the
                    // chat into a new one and rebuilds the view with a blocking Invoke, so the
                    // user's bubble queued next lands in the new conversation.
                    var (suggest, reason) = _agent.AdviseNewChat(text);
                    if (suggest)
                    {
                        bool accept = Dispatcher.Invoke(() => MessageBox.Show(this,
                            "Start a new chat for this question? The current chat is kept and summarised into the new one.\n\n" + reason,
                            "New chat?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
                        if (accept)
                        {
                            _agent.CompactIntoNewChat();
                            Dispatcher.Invoke(() => { ShowConversation(); RefreshSessions(); });
                        }
                        else _agent.DeclineNewChat();
                    }
                    Ui(() => AddBubble("You", shown));
                    // Blocks until the answer is complete; cancelling the token through Stop
                    // surfaces as OperationCanceledException.
                    string answer = _agent.Ask(blocks, cts.Token);
                    Ui(() => AddBubble("Assistant", answer));
                }
                catch (OperationCanceledException) { Ui(() => AddBubble("Error", "Stopped.")); }
                catch (Exception ex) { Ui(() => AddBubble("Error", ex.Message)); }
                finally { Ui(() => SetBusy(false)); }
            });
        }

        private void SetBusy(bool busy)
        {
            // Only ending a request clears _cts and the heartbeat; starting one leaves the freshly
            // set _cts in place.
            if (!busy) { _cts = null; _heartbeat = null; }
            reasoning_text.Text = "";
            reasoning_text.Visibility = Visibility.Collapsed;
            send_button.IsEnabled = !busy;
            stop_button.IsEnabled = busy;
            UpdateStatus();
        }

        /// <summary>
        /// Applies to the agent at once, including a request already running.
        /// </summary>
        private void OnWriteMode(object sender, RoutedEventArgs e) => _agent.WriteMode = write_mode_box.IsChecked == true;

        private void UpdateStatus()
        {
            var parts = new List<string> { UsageTracker.StatusText(), TrialService.StatusText() };
            if (Config.IsPeakHourNow) parts.Add(Config.PeakStatusText);
            if (_heartbeat != null) parts.Add(_heartbeat);
            // With no peak hour and no heartbeat this is just the usage and trial texts joined by
            // "  |  ".
            status_text.Text = string.Join("  |  ", parts);
        }

        // ---- sessions ----

        private void OnNewChat(object sender, RoutedEventArgs e)
        {
            // A new chat is refused while a request runs, as is opening a session below.
            if (_cts != null) return;
            _agent.NewChat();
            ShowConversation();
            RefreshSessions();
        }

        private void RefreshSessions()
        {
            sessions_list.Items.Clear();
            // Each item carries its ChatSession in Tag, which the open and delete handlers read
            // back.
            foreach (ChatSession s in ChatSessions.Load())
                sessions_list.Items.Add(new ListBoxItem { Content = $"{s.Title}\n{s.Saved} · {s.TokenDisplay} tokens", Tag = s });
        }

        private void OnOpenSession(object sender, RoutedEventArgs e)
        {
            if (_cts != null || !(sessions_list.SelectedItem is ListBoxItem item)) return;
            _agent.OpenSession((ChatSession)item.Tag);
            ShowConversation();
            RefreshSessions();
        }

        private void OnDeleteSession(object sender, RoutedEventArgs e)
        {
            if (!(sessions_list.SelectedItem is ListBoxItem item)) return;
            ChatAgent.DeleteSession(((ChatSession)item.Tag).Id);
            RefreshSessions();
        }

        // ---- skills ----

        private void BuildSkills()
        {
            skills_panel.Children.Clear();
            // Saved skill keys are filtered through the catalogue, so a key whose skill no longer
            // exists is not shown as checked.
            List<string> active = SkillCatalog.ValidKeys(_cfg.Skills);
            foreach (var (key, label) in SkillCatalog.Labels())
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
                if (SkillCatalog.IsCustom(key))
                {
                    var remove = new Button { Content = "x", Padding = new Thickness(5, 0, 5, 0), ToolTip = "Remove this skill" };
                    remove.Click += (s, e) =>
                    {
                        SkillCatalog.RemoveCustom(key);
                        // The removed key is dropped from the saved skills by re-filtering them
                        // through the catalogue before the panel is rebuilt.
                        _cfg.SetSkills(SkillCatalog.ValidKeys(_cfg.Skills));
                        BuildSkills();
                    };
                    // Docked right before the checkbox is added, so the checkbox fills the rest of
                    // the row.
                    DockPanel.SetDock(remove, Dock.Right);
                    row.Children.Add(remove);
                }
                var box = new CheckBox { Content = label, Tag = key, IsChecked = active.Contains(key) };
                // Any click saves the full set of checked keys across all rows, not just the
                // toggled one.
                box.Click += (s, e) => _cfg.SetSkills(skills_panel.Children.OfType<DockPanel>()
                    .SelectMany(d => d.Children.OfType<CheckBox>()).Where(c => c.IsChecked == true).Select(c => (string)c.Tag));
                row.Children.Add(box);
                skills_panel.Children.Add(row);
            }
        }

        private void OnAddSkill(object sender, RoutedEventArgs e)
        {
            string name = (new_skill_box.Text ?? "").Trim();
            if (name.Length == 0) return;
            // AddCustom gives null for a blank or duplicate name; a new skill starts unchecked
            // because its key is not yet in the saved skills.
            if (SkillCatalog.AddCustom(name, "") == null)
            {
                MessageBox.Show(this, "That skill name is blank or already exists.",
                    "Add custom skill", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            new_skill_box.Clear();
            BuildSkills();
        }

        private void OnReviewNotes(object sender, RoutedEventArgs e)
        {
            review_notes_button.IsEnabled = false;
            // The button stays disabled while CandidateNotes runs on the pool; the continuation
            // also runs on a pool thread, so all UI work goes through Ui.
            Task.Run(() => _agent.CandidateNotes()).ContinueWith(t => Ui(() =>
            {
                review_notes_button.IsEnabled = true;
                // t.Exception is an AggregateException; its inner exception holds the agent's own
                // error message.
                if (t.IsFaulted) { AddBubble("Error", t.Exception.InnerException.Message); return; }
                var dlg = new SkillReviewWindow(t.Result) { Owner = this };
                // Only notes the user accepts are added to the skill memory and saved; the skills
                // panel is rebuilt either way.
                if (dlg.ShowDialog() == true)
                {
                    SkillMemory memory = SkillMemory.Load();
                    memory.AddNotes(dlg.Result);
                    memory.Save();
                }
                BuildSkills();
            }));
        }

        // ---- settings ----

        private void ShowSettings()
        {
            settings_info.Text = $"Endpoint: {_cfg.BaseUrl}\nModel: {_cfg.Model}";
            base_url_box.Text = _cfg.BaseUrl;
            model_box.Text = _cfg.Model;
        }

        private void OnSaveKey(object sender, RoutedEventArgs e)
        {
            // The key box is cleared after saving, so the key does not stay in the control.
            _cfg.SetApiKey(api_key_box.Password.Trim());
            api_key_box.Clear();
            ShowSettings();
        }

        private void OnSaveGateway(object sender, RoutedEventArgs e)
        {
            // The gateway URL, gateway key and model are saved together in one call.
            _cfg.SetGateway(base_url_box.Text.Trim(), gateway_key_box.Password.Trim(), model_box.Text);
            gateway_key_box.Clear();
            ShowSettings();
        }

        private void OnSaveModel(object sender, RoutedEventArgs e)
        {
            _cfg.SetModel(model_box.Text);
            ShowSettings();
        }

        // ---- license ----

        private void OnLicense(object sender, RoutedEventArgs e)
        {
            // The license key is read from a fresh Config.Load rather than _cfg; the dialog's last
            // flag is true only for a key starting with "SELTERO-".
            string key = Config.Load().LicenseKey;
            string machineId = TrialService.GetMachineIdPublic();
            var dlg = new LicenseWindow(TrialService.StatusText() + "\n\nMachine ID: " + machineId, true,
                !string.IsNullOrEmpty(key) && key.StartsWith("SELTERO-")) { Owner = this };
            dlg.ShowDialog();
            if (dlg.Result == LicenseWindow.LicenseAction.Activate)
            {
                string error = TrialService.Activate(dlg.ActivationKey);
                AddBubble(error == null ? "License" : "Error", error ?? "License activated.");
            }
            else if (dlg.Result == LicenseWindow.LicenseAction.Subscribe)
            {
                // UseShellExecute is needed to open a web address in the default browser on .NET
                // Core and later, where it defaults to false.
                Process.Start(new ProcessStartInfo("https://www.product-site.example") { UseShellExecute = true });
            }
            else if (dlg.Result == LicenseWindow.LicenseAction.CancelSubscription)
            {
                var (success, message) = TrialService.CancelSubscription(key, machineId);
                AddBubble(success ? "License" : "Error", message);
            }
            UpdateStatus();
        }

        // ---- attachments ----

        private void RefreshPending()
        {
            attachments_panel.Children.Clear();
            // Loops over a copy, and each chip's handler captures its own entry, so clicking one
            // chip removes exactly that attachment and redraws.
            foreach (var p in _pending.ToList())
            {
                var chip = new Button { Content = p.display + "  x", Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 4, 4), ToolTip = "Remove" };
                chip.Click += (s, e) => { _pending.Remove(p); RefreshPending(); };
                attachments_panel.Children.Add(chip);
            }
        }

        private void Attach(JsonObject block, string display)
        {
            // A null block means the attachment could not be built, and display then holds the
            // error text.
            if (block == null) AddBubble("Error", display);
            else _pending.Add((block, display));
            RefreshPending();
        }

        private void OnAttachFile(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = Attachments.FileFilter, Multiselect = true };
            if (dlg.ShowDialog(this) != true) return;
            foreach (string path in dlg.FileNames)
            {
                // Each chosen file is attached on its own, so a file that fails becomes an error
                // bubble without stopping the rest.
                var (block, display) = Attachments.FileToBlock(path);
                Attach(block, display);
            }
        }

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        private void OnRegion(object sender, RoutedEventArgs e)
        {
            // The window is hidden before capture, and the 250 ms pause below gives it time to
            // disappear from the screen.
            Hide();
            try
            {
                Thread.Sleep(250);
                // x and y are the screen origin passed to CopyFromScreen, and w and h the size of
                // the bitmap captured.
                int x = GetSystemMetrics(76), y = GetSystemMetrics(77), w = GetSystemMetrics(78), h = GetSystemMetrics(79);
                var shot = new MemoryStream();
                using (var bmp = new System.Drawing.Bitmap(w, h))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                        g.CopyFromScreen(x, y, 0, 0, bmp.Size);
                    bmp.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
                }
                // The stream is rewound before decoding; OnLoad decodes it fully at once, so the
                // frozen frame does not depend on the stream afterwards.
                shot.Position = 0;
                BitmapFrame frozen = BitmapFrame.Create(shot, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frozen.Freeze();
                Int32Rect? rect = RegionSelector.Select(frozen, x, y);
                // A null rectangle means no region was chosen; the finally block still brings the
                // window back.
                if (rect == null) return;
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(new CroppedBitmap(frozen, rect.Value)));
                // A 400 by 300 region is written as screen-region-400x300.png in the temp folder,
                // and File.Create overwrites an earlier capture of the same size.
                string path = Path.Combine(Path.GetTempPath(), $"screen-region-{rect.Value.Width}x{rect.Value.Height}.png");
                using (var file = File.Create(path)) png.Save(file);
                var (block, display) = Attachments.FileToBlock(path);
                Attach(block, display);
            }
            catch (Exception ex) { AddBubble("Error", "Screen capture failed: " + ex.Message); }
            finally
            {
                // Runs on success, cancellation and failure alike, so the window is always shown
                // again.
                Show();
                Activate();
            }
        }

        private void OnSelection(object sender, RoutedEventArgs e)
        {
            // The selection is read on a pool thread; null text means nothing is selected, and
            // count goes into the chip label.
            Task.Run(() => _api.SummarizeSelection()).ContinueWith(t => Ui(() =>
            {
                if (t.IsFaulted) AddBubble("Error", t.Exception.InnerException.Message);
                else if (t.Result.text == null) AddBubble("Error", "Nothing is selected in Revit.");
                else Attach(new JsonObject { ["type"] = "text", ["text"] = t.Result.text }, $"Revit selection ({t.Result.count})");
            }));
        }

        // ---- dictation ----

        private void OnMic(object sender, RoutedEventArgs e)
        {
            if (mic_button.IsChecked == true)
            {
                try
                {
                    // Records 16 kHz, 16-bit mono audio.
                    _mic = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1) };
                    _wav = new MemoryStream();
                    // The memory stream is wrapped so that disposing the writer, which completes
                    // the WAV header, leaves the stream open.
                    _wavWriter = new WaveFileWriter(new IgnoreDisposeStream(_wav), _mic.WaveFormat);
                    _mic.DataAvailable += (s, a) => _wavWriter.Write(a.Buffer, 0, a.BytesRecorded);
                    // Transcription starts on the UI thread only after recording has fully
                    // stopped.
                    _mic.RecordingStopped += (s, a) => Ui(Transcribe);
                    _mic.StartRecording();
                }
                catch (Exception ex)
                {
                    mic_button.IsChecked = false;
                    AddBubble("Error", "Microphone failed: " + ex.Message);
                }
            }
            else _mic?.StopRecording();
        }

        private void Transcribe()
        {
            // The writer is disposed before the bytes are read, so the WAV header already holds
            // the final sizes.
            _wavWriter.Dispose();
            _mic.Dispose();
            byte[] wav = _wav.ToArray();
            var transcriber = new Transcriber(_cfg);
            Task.Run(() => transcriber.Transcribe(wav)).ContinueWith(t => Ui(() =>
            {
                if (t.IsFaulted) AddBubble("Error", "Dictation failed: " + t.Exception.InnerException.Message);
                else input_box.Text = (input_box.Text + " " + t.Result).Trim();
            }));
        }
    }
}
