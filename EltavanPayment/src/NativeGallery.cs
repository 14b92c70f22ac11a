/*
 * Plays a muted video in a WPF MediaElement hosted in a WinForms panel, with one button to pause,
 * resume or replay it. The task finishes when the host is disposed and faults if the media fails;
 * either way the button handler is removed and the host disposed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using Panel = System.Windows.Forms.Panel;
using Button = System.Windows.Forms.Button;

namespace Eltavan.Payment
{
    public static class NativeGallery
    {
        public static async Task Play(Panel container, string movie, Button playback)
        {
            // Manual loaded behavior is what lets code call Play and Pause.
            var media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform, IsMuted = true };
            var host = new ElementHost { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Black, Child = media };
            try
            {
                var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                bool playing = true, atEnd = false;
                media.MediaFailed += (sender, e) => closed.TrySetException(e.ErrorException);
                media.MediaEnded += (sender, e) => { if (host.IsDisposed) return; playing = false; atEnd = true; playback.Text = "▶  Rever vídeo"; };
                // After MediaEnded, the next click rewinds to zero before playing.
                EventHandler toggle = (sender, e) => { if (host.IsDisposed) return; if (playing) media.Pause(); else { if (atEnd) { media.Position = TimeSpan.Zero; atEnd = false; } media.Play(); } playing = !playing; playback.Text = playing ? "Ⅱ  Pausar" : "▶  Continuar"; };
                playback.Click += toggle;
                EventHandler Stop = (sender, e) => { playback.Click -= toggle; media.Close(); media.Source = null; closed.TrySetResult(true); };
                host.Disposed += Stop;
                try
                {
                    container.Controls.Add(host);
                    media.Source = new Uri(movie, UriKind.Absolute);
                    media.Play();
                    playback.Text = "Ⅱ  Pausar"; playback.Visible = true;
                    // Waits until disposal runs Stop or MediaFailed faults the task; the finally
                    // detaches Stop and runs it itself if the host still exists.
                    await closed.Task;
                }
                finally { host.Disposed -= Stop; if (!host.IsDisposed) Stop(host, EventArgs.Empty); }
            }
            finally { if (host != null) host.Dispose(); }
        }
    }
}
