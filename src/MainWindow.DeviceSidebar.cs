/*
 * Builds the device sidebar and the playback controls around the active video slot.
 * AddDeviceToSidebar first asks the CGI service for a device's channels, then builds a card: a
 * header with a master checkbox, an optional expand button, the IP and name, a selection counter
 * and a delete button. A list of channel rows is added only when the device has several usable
 * channels. All checkbox, expand and delete events go to one DeviceSidebarState per card. The
 * selection getters later read choices back by walking the card layout and each checkbox's
 * SelectedChannelRef tag. SetActiveVideo highlights one of four slots, mutes the rest and brings
 * the shared transport buttons in line with that slot.
 */
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenraTo.Models;
using RenraTo.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

using IPAddress = System.Net.IPAddress;
using Path = System.IO.Path;

namespace RenraTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The card is appended to DeviceList only after the channel query returns, so cards end up
        /// in the order the queries finish, not the order the calls were made.
        /// </summary>
        private async void AddDeviceToSidebar(DeviceInfo device)
        {
            var deviceContainer = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#121a28")),
                CornerRadius = new CornerRadius(8),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#374151")),
                BorderThickness = new Thickness(1)
            };

            var mainStack = new StackPanel();

            var headerPanel = new Grid
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111827")),
                Margin = new Thickness(3)
            };
            // Header columns in order: master checkbox, expand button, IP/name block (takes the
            // spare width), selection counter, delete button.
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Channel 0 in the tag marks a device-level reference; GetSelectedDeviceIps reads it
            // for cards that have no channel rows.
            var masterCheckBox = new CheckBox
            {
                Margin = new Thickness(8),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = new SelectedChannelRef { DeviceIp = device.Ip, Channel = 0 }
            };
            Grid.SetColumn(masterCheckBox, 0);

            var disabledChannels = await _svcCgi.GetDisabledChannelsAsync(device.Ip, device.Username, device.Password);
            // A card is expandable only if the list is non-null, has more than one entry, and at
            // least one entry is recording or has video loss. For example, a one-entry list with
            // Recording true is not expandable and is shown as a single selectable unit ("0/1
            // selected").
            var hasExpandableChannels = disabledChannels != null
                && disabledChannels.Any(ch => ch.Recording || ch.VideoLoss)
                && disabledChannels.Count > 1;

            Button? expandButton = null;
            StackPanel channelsStack;
            TextBlock selectedCount;
            bool suppressMasterSync;
            
            if (hasExpandableChannels)
            {
                expandButton = new Button
                {
                    Content = "▼",
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(3),
                    Margin = new Thickness(3, 7, 3, 7),
                    FontSize = 10,
                    Cursor = Cursors.Hand
                };
                Grid.SetColumn(expandButton, 1);
                // FindResource throws if the SidebarSmallIconButton key is missing, so the expand
                // and delete buttons both depend on that resource being defined.
                expandButton.Style = (Style)FindResource("SidebarSmallIconButton");
                headerPanel.Children.Add(expandButton);
            }

            var deviceInfoStack = new StackPanel { Margin = new Thickness(7) };
            var ipText = new TextBlock
            {
                Text = "• " + device.Ip,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.Medium
            };
            var nameText = new TextBlock
            {
                Text = hasExpandableChannels ? "• " + device.Name : "• " + device.Name,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF")),
                FontSize = 12
            };
            deviceInfoStack.Children.Add(ipText);
            deviceInfoStack.Children.Add(nameText);
            Grid.SetColumn(deviceInfoStack, 2);

            selectedCount = new TextBlock
            {
                Text = "0/0 selected",
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF")),
                FontSize = 10,
                Margin = new Thickness(8),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(selectedCount, 3);

            var deleteButton = new Button
            {
                Content = "❌",
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                Margin = new Thickness(8, 8, 0, 8),
                Width = 28,
                Height = 28,
                Cursor = Cursors.Hand,
                ToolTip = "Delete device"
            };
            deleteButton.Style = (Style)FindResource("SidebarSmallIconButton");
            // The state is completed (count, channel list, master box) before any click can come.
            var sidebarState = new DeviceSidebarState { device = device, owner = this, masterCheckBox = masterCheckBox, expandButton = expandButton, selectedCount = selectedCount };
            deleteButton.Click += sidebarState.OnDeleteClick;
            Grid.SetColumn(deleteButton, 4);

            headerPanel.Children.Add(masterCheckBox);
            headerPanel.Children.Add(deviceInfoStack);
            headerPanel.Children.Add(selectedCount);
            headerPanel.Children.Add(deleteButton);

            mainStack.Children.Add(headerPanel);

            // The name "ChannelsContainer" is the key that GetSelectedIpChannelPairs and
            // GetSelectedDeviceIps search for, so renaming it breaks selection. The panel is
            // always created, but it is placed in the card only in the expandable branch.
            channelsStack = new StackPanel { Margin = new Thickness(8, 0, 8, 8), Name = "ChannelsContainer" };
            sidebarState.channelsStack = channelsStack;

            suppressMasterSync = false;
            
            if (hasExpandableChannels && disabledChannels != null)
            {
                int channelCount = 0;

                foreach (var ch in disabledChannels)
                {
                    // A zero bitrate only changes how the row looks (red, struck through); the
                    // row's checkbox can still be selected.
                    bool hasBitrate = ch.BitrateKbps != 0;
                    // The Video Loss badge needs both flags set; video loss on a channel that is
                    // not recording shows no badge.
                    bool isVideoLoss = ch.VideoLoss && ch.Recording;

                    var channelItem = new Grid
                    {
                        Margin = new Thickness(0, 0, 0, 4),
                        Background = Brushes.Transparent,
                        Cursor = Cursors.Hand
                    };
                    channelItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    channelItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    channelItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var channelCheckBox = new CheckBox
                    {
                        Margin = new Thickness(8),
                        VerticalAlignment = VerticalAlignment.Center,
                        Tag = new SelectedChannelRef { DeviceIp = device.Ip, Channel = ch.Index + 1 }
                    };
                    Grid.SetColumn(channelCheckBox, 0);

                    var channelCheckIcon = new TextBlock
                    {
                        Text = "📷",
                        FontSize = 16,
                        Foreground = Brushes.White,
                        Margin = new Thickness(8),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(channelCheckIcon, 1);

                    var channelNameStack = new StackPanel { Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center };
                    // D2 pads to two digits: Index 2 gives "CH 03" and Index 9 gives "CH 10".
                    string stringChName = "CH " + (ch.Index + 1).ToString("D2");
                    var chTextBlock = new TextBlock
                    {
                        Text = stringChName,
                        FontSize = 14,
                        FontWeight = FontWeights.Medium,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    if (!hasBitrate)
                    {
                        chTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")); // red
                        chTextBlock.TextDecorations = TextDecorations.Strikethrough;
                    }
                    else
                    {
                        chTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")); // light gray
                    }

                    channelNameStack.Children.Add(chTextBlock);

                    if (isVideoLoss)
                    {
                        var videoLossBadge = new Border
                        {
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#991B1B")), // red-800
                            CornerRadius = new CornerRadius(12),
                            Padding = new Thickness(8, 2, 8, 2),
                            Margin = new Thickness(0, 2, 0, 0)
                        };
                        var badgeText = new TextBlock
                        {
                            Text = "Video Loss",
                            Foreground = Brushes.White,
                            FontSize = 10
                        };

                        videoLossBadge.Child = badgeText;
                        channelNameStack.Children.Add(videoLossBadge);
                    }

                    Grid.SetColumn(channelNameStack, 2);

                    channelItem.Children.Add(channelCheckBox);
                    channelItem.Children.Add(channelCheckIcon);
                    channelItem.Children.Add(channelNameStack);

                    channelItem.MouseEnter += (s, e) =>
                    {
                        // The hover highlight appears only while the checkbox is enabled;
                        // MouseLeave clears it whether or not it is enabled.
                        if (channelCheckBox.IsEnabled)
                        {
                            channelItem.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                        }
                    };
                    channelItem.MouseLeave += (s, e) =>
                    {
                        channelItem.Background = Brushes.Transparent;
                    };

                    channelItem.MouseLeftButtonDown += (s, e) =>
                    {
                        // Clicking anywhere on the row toggles its checkbox. Clicks whose original
                        // source is the CheckBox are skipped, because the checkbox already toggles
                        // itself and handling them here would undo the toggle.
                        if (channelCheckBox.IsEnabled && !(e.OriginalSource is CheckBox))
                        {
                            channelCheckBox.IsChecked = !channelCheckBox.IsChecked;
                            e.Handled = true;
                        }
                    };

                    // The row checkboxes, master checkbox and expand button of one card all report
                    // to the same sidebarState, which owns that card's counter and channel panel.
                    channelCheckBox.Checked += sidebarState.OnChannelChecked;
                    channelCheckBox.Unchecked += sidebarState.OnChannelUnchecked;

                    channelsStack.Children.Add(channelItem);

                    channelCount++;
                }

                // The counter starts with the number of rows built, e.g. four channels give "0/4
                // selected".
                selectedCount.Text = $"0/{channelCount} selected";

                masterCheckBox.Checked += sidebarState.OnMasterChecked;
                masterCheckBox.Unchecked += sidebarState.OnMasterUnchecked;

                mainStack.Children.Add(channelsStack);

                // This is always non-null here, because the expand button is created whenever
                // hasExpandableChannels is true.
                if (expandButton != null)
                {
                    expandButton.Click += sidebarState.OnExpandClick;
                }
            }
            else
            {
                // Without channel rows, the master checkbox stands for the device's only
                // selectable unit, so it gets the single-channel handlers instead of the master
                // ones.
                selectedCount.Text = "0/1 selected";

                masterCheckBox.Checked += sidebarState.OnSingleChannelChecked;
                masterCheckBox.Unchecked += sidebarState.OnSingleChannelUnchecked;
            }

            deviceContainer.Child = mainStack;

            // The getters below expect each DeviceList child to be a Border holding a StackPanel
            // whose first Grid is this header; changing the layout means changing them too.
            DeviceList.Children.Add(deviceContainer);
        }

        private void Video_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement video)
            {
                if (video.NaturalDuration.HasTimeSpan)
                {
                }
            }
        }

        private void Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement video)
            {
                // Rewinding and pausing when playback ends means the next play starts from the
                // beginning, and the button shows ▶ again.
                video.Position = TimeSpan.Zero;
                video.Pause();
                UpdatePlayPauseButton(false);
            }
        }
        /// <summary>
        /// Space is caught in the preview (tunnelling) phase and marked handled, so it toggles
        /// play/pause even when a control has focus, and that control never receives the key.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                PlayPauseBtn_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }

            base.OnPreviewKeyDown(e);
        }

        private void UpdatePlayPauseButton(bool isPlaying)
        {
            PlayPauseBtn.Content = isPlaying ? "⏸" : "▶";
        }

        /// <summary>
        /// Indexes outside the range of _borders are ignored, so nothing is restyled or unmuted for
        /// an invalid slot.
        /// </summary>
        public void SetActiveVideo(int index)
        {
            if (index < 0 || index >= _borders.Length)
                return;

        for (int i = 0; i < _borders.Length; i++)
        {
            // Only the chosen slot gets the 2px blue border; every other slot is reset to the 1px
            // grey one, so exactly one slot looks active.
            _borders[i].BorderBrush = (i == index)
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB")) // active blue
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155")); 

            _borders[i].BorderThickness = (i == index)
                ? new Thickness(2)
                : new Thickness(1);
        }

        // The screen, video and slot index fields are all set to the same value. Other handlers,
        // such as the local-file picker, use _activeSlotIndex as their target.
        _activeScreenIndex = index;
        _activeVideoIndex = index;
        _activeSlotIndex = index;

        // per-slot: active audio on, others muted (silences in-progress audio on switch)
        for (int i = 0; i < 4; i++)
        {
            // With index 2, slots 0, 1 and 3 are muted and slot 2 is unmuted. Muting happens at
            // switch time, so audio that is already playing in the old slot stops at once.
            bool shouldBeMuted = (i != index);

            if (_audio.TryGetValue(i, out var sa))
            {
                sa.Muted = shouldBeMuted;
                // The changed entry is written back into the dictionary, so the new Muted value is
                // kept even if the entry type is a value type. ApplyVolumeToSlot then applies it.
                _audio[i] = sa;
                ApplyVolumeToSlot(i);
            }

            // RTSP slots are also muted directly on their LibVLC player. The null and length
            // checks skip slots that have no player yet.
            if (_playbackType.GetValueOrDefault(i) == PlaybackType.RtspStream &&
                _mediaPlayers != null && i < _mediaPlayers.Length && _mediaPlayers[i] != null)
                _mediaPlayers[i].Mute = shouldBeMuted;
        }
        // After muting, the speed, mute, audio, play/pause and button-visibility controls are all
        // refreshed from the new slot's stored state, because these controls are shared by all
        // slots.
        SyncSpeedUi(index);
        UpdateMuteButton(_videoStates[index].IsMuted);

        SyncAudioUi(index);

        SyncPlayPauseButton(index);


        // Update button visibility based on current playback type
        UpdateButtonVisibilityForActiveScreen(index);
        }
        private void UpdateButtonVisibilityForActiveScreen(int screenIndex)
        {
            // A slot with no recorded playback type counts as None, which hides both Download and
            // Clip.
            var type = _playbackType.GetValueOrDefault(screenIndex, PlaybackType.None);
            
            switch (type)
            {
                case PlaybackType.LocalFile:
                    // Local file playback - disable download and clip
                    if (DownloadBtn != null) DownloadBtn.Visibility = Visibility.Collapsed;
                    if (ClipBtn != null) ClipBtn.Visibility = Visibility.Collapsed;
                    break;
                    
                case PlaybackType.RemoteByTime:
                case PlaybackType.RemoteByFile:
                    // Remote playback - enable download and clip
                    if (DownloadBtn != null) DownloadBtn.Visibility = Visibility.Visible;
                    if (ClipBtn != null) ClipBtn.Visibility = Visibility.Visible;
                    break;
                    
                case PlaybackType.None:
                default:
                    // No playback - disable all
                    if (DownloadBtn != null) DownloadBtn.Visibility = Visibility.Collapsed;
                    if (ClipBtn != null) ClipBtn.Visibility = Visibility.Collapsed;
                    break;
            }
        }
        private void SyncPlayPauseButton(int index)
        {
            // The stored paused flag decides the icon. A slot with no entry shows ▶, which treats
            // it as not playing.
            if (_isPaused.TryGetValue(index, out var paused))
            {
                PlayPauseBtn.Content = paused ? "▶" : "⏸";
                return;
            }
            // Fallback: assume not playing
            PlayPauseBtn.Content = "▶";
        }
        private void FullscreenVideo_DoubleClick(object sender, MouseButtonEventArgs e)
        {
           
        }

        private void UpdateMuteButton(bool isMuted)
        {
            MuteBtn.Content = isMuted ? "🔇" : "🔊";
        }

        /// <summary>
        /// Returns the tags of checked channel rows, in sidebar order. Cards without a
        /// ChannelsContainer contribute nothing here, so a single-channel device whose master box
        /// is checked is not included. Each row's first CheckBox is taken as its selector.
        /// </summary>
        private List<SelectedChannelRef> GetSelectedIpChannelPairs()
        {
            var selected = new List<SelectedChannelRef>();
            foreach (var child in DeviceList.Children.OfType<Border>())
            {
                if (child.Child is not StackPanel deviceStack) continue;

                var channelContainer = deviceStack.Children
                    .OfType<StackPanel>()
                    .FirstOrDefault(sp => sp.Name == "ChannelsContainer");

                if (channelContainer != null)
                {
                    foreach (var item in channelContainer.Children.OfType<Grid>())
                    {
                        var checkBox = item.Children.OfType<CheckBox>().FirstOrDefault();
                        if (checkBox?.IsChecked == true
                            && checkBox.Tag is SelectedChannelRef selRef)
                        {
                                selected.Add(selRef);
                        }
                    }
                }
            }

            return selected;
        }

        /// <summary>
        /// Keeps only the channel numbers, so entries from different devices can no longer be told
        /// apart and the same number can appear more than once.
        /// </summary>
        private List<int> GetSelectedChannels()
        {
            return GetSelectedChannelsWithIp().Select(x => x.Channel).ToList();
        }

        /// <summary>
        /// Returns each device IP that has something selected, with duplicates removed regardless
        /// of letter case. Returns an empty list when DeviceList is not built yet.
        /// </summary>
        private List<string> GetSelectedDeviceIps()
        {
            var ips = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (DeviceList == null) return ips.ToList();

            foreach (var child in DeviceList.Children.OfType<Border>())
            {
                if (child.Child is not StackPanel deviceStack) continue;

                // Device master checkbox
                var headerGrid = deviceStack.Children.OfType<Grid>().FirstOrDefault();
                var deviceMasterCheckbox = headerGrid?.Children.OfType<CheckBox>().FirstOrDefault();

                // Channels container
                var channelsContainer = deviceStack.Children.OfType<StackPanel>()
                    .FirstOrDefault(sp => sp.Name == "ChannelsContainer");

                // --- CASE 1: No channels ---
                if (channelsContainer == null || channelsContainer.Children.Count == 0)
                {
                    // For cards without channel rows, the device counts as selected when its
                    // master box is checked and its tag holds a non-blank IP.
                    if (deviceMasterCheckbox?.IsChecked == true
                        && deviceMasterCheckbox.Tag is SelectedChannelRef devRef
                        && !string.IsNullOrWhiteSpace(devRef.DeviceIp))
                    {
                        ips.Add(devRef.DeviceIp);
                    }
                    continue;
                }

                // --- CASE 2: Channels exist ---
                foreach (var channelItem in channelsContainer.Children.OfType<Grid>())
                {
                    var cb = channelItem.Children.OfType<CheckBox>().FirstOrDefault();
                    if (cb?.IsChecked == true && cb.Tag is SelectedChannelRef chRef &&
                        !string.IsNullOrWhiteSpace(chRef.DeviceIp))
                    {
                        ips.Add(chRef.DeviceIp);
                    }
                }
            }

            return ips.ToList();
        }


        /// <summary>
        /// The same button does two jobs. While the storage panel is visible, it opens a recording
        /// file and plays it; otherwise it opens the add-device dialog. Any exception is logged and
        /// not rethrown.
        /// </summary>
        private void AddDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (StoragePanel.Visibility == Visibility.Visible)
                {
                    var ofd = new OpenFileDialog
                    {
                        Title = "Select recording file",
                        Filter = "Video files|*.mp4;*.dav;*.avi;*.mkv|All files|*.*"
                    };

                    if (ofd.ShowDialog() == true)
                    {
                        // show path somewhere/store it:
                        SelectedFilePathTextBox.Text = ofd.FileName;
                        var filePath = ofd.FileName;
                        // The file plays in whichever slot SetActiveVideo last made active.
                        int targetSlot = _activeSlotIndex;
                        PlayLocalFile(targetSlot, filePath);
                    }
                    return;
                }
                else
                {
                    var dialog = new AddDeviceDialog(_logger, _upgrade) { Owner = this };

                    if (dialog.ShowDialog() == true)
                    {
                        // When the dialog is confirmed, the saved devices are reloaded rather than
                        // the new device being added to the sidebar directly.
                        LoadSavedDevices();
                        var newDevice = dialog.AddedDevice;

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[AddDeviceButton_Click();] ERROR", ex);
            }
        }

        public void StartPlaybackOnScreen(int screenIndex, string deviceIp, int channel, string username, string password)
        {
        }

        /// <summary>
        /// Returns the selected item's Tag if it is a string, otherwise its Content as text. It
        /// returns an empty string when no ComboBoxItem is selected or both values are null.
        /// </summary>
        private string GetModeKey()
        {
            if (ModeSelector.SelectedItem is ComboBoxItem item)
                return item.Tag as string ?? item.Content?.ToString() ?? "";
            return "";
        }
    }
}
