/*
 * Drives the studio form end to end. Each test builds a StudioMainForm on one shared STA UI
 * thread, waits for the page's ScanGuard pill, then scripts the page through ExecuteScriptAsync
 * while the test thread blocks for the outcome. File dialogs the page opens are found among the
 * open WinForms forms and filled in by a polling timer. Results are checked in the page, in the
 * written files or on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace FrostQrStudioHyper.Tests
{
    public class StudioTests
    {
        private const string Pill = "document.querySelector('[data-testid=\"bottom-scanguard-pill\"]').textContent";
        private const string Preview = "document.querySelector('[data-testid=\"live-qr-preview\"]')";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Extracted once per run from the studio assembly's app_www.zip resource into one
        /// temporary folder that all forms share.
        /// </summary>
        private static readonly Lazy<string> WwwDir = new Lazy<string>(() =>
        {
            string dir = StartTests.NewTempFolder();
            using (var page = new ZipArchive(typeof(StudioMainForm).Assembly.GetManifestResourceStream("app_www.zip")))
            {
                page.ExtractToDirectory(dir);
            }
            return dir;
        });

        /// <summary>
        /// One background STA thread with a WindowsFormsSynchronizationContext and a message loop
        /// hosts every form, so await continuations inside the steps return to it, and clipboard
        /// calls are allowed. The Lazy blocks until that thread has installed its context.
        /// </summary>
        private static readonly Lazy<SynchronizationContext> UiThread = new Lazy<SynchronizationContext>(() =>
        {
            var started = new TaskCompletionSource<SynchronizationContext>();
            var ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                started.SetResult(SynchronizationContext.Current);
                Application.Run();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return started.Task.Result;
        });

        /// <summary>
        /// Shown fires once the form is visible, and the handler waits for the pill before running
        /// the steps. The form is closed and disposed on both outcomes, which also disposes the
        /// view, before the result is set. GetResult rethrows the step's own exception rather than
        /// an AggregateException, and TrySetResult does nothing after SetException.
        /// </summary>
        private static void WithStudio(string frostQrPath, Func<WebView2, Task> steps)
        {
            var finished = new TaskCompletionSource<bool>();
            UiThread.Value.Post(_ =>
            {
                var form = new StudioMainForm(WwwDir.Value, StartTests.NewTempFolder(), true, frostQrPath, null);
                form.Shown += async (s, e) =>
                {
                    Exception failure = null;
                    try
                    {
                        var view = (WebView2)form.Controls[0];
                        await Until(view, Pill);
                        await steps(view);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    form.Close();
                    form.Dispose();
                    if (failure != null)
                    {
                        finished.SetException(failure);
                    }
                    finished.TrySetResult(true);
                };
                form.Show();
            }, null);
            finished.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// ExecuteScriptAsync gives the result as JSON text, and "null" for a null or missing value
        /// or a script that throws, so all of these come back as null.
        /// </summary>
        private static async Task<object> Eval(WebView2 view, string script)
        {
            string result = await view.CoreWebView2.ExecuteScriptAsync(script);
            return result == "null" ? null : Json.DeserializeObject(result);
        }

        /// <summary>
        /// Polls up to 150 times, 100 ms apart, so about 15 seconds plus evaluation time. The !!()
        /// wrapper makes the page return a real boolean, and true.Equals accepts only a boxed true,
        /// never null. The null check covers the time before the view's browser has started.
        /// </summary>
        private static async Task Until(WebView2 view, string condition)
        {
            for (int i = 0; i < 150; i++)
            {
                if (view.CoreWebView2 != null && true.Equals(await Eval(view, "!!(" + condition + ")")))
                {
                    return;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException(condition);
        }

        private static Task<object> Value(WebView2 view, string field)
        {
            return Eval(view, "document.getElementById('" + field + "').value");
        }

        private static Task<object> Type(WebView2 view, string field, string value)
        {
            // The value goes in as a JSON string literal, so quotes and characters such as the é
            // in café stay intact, and the input event lets the page react as it does to typing.
            return Eval(view, "var f = document.getElementById('" + field + "'); f.value = " + Json.Serialize(value) + "; f.dispatchEvent(new Event('input'))");
        }

        /// <summary>
        /// Every 100 ms the timer looks for a form with the dialog title. Once one is open, the
        /// timer disposes itself, writes fileName into the combo box that shares the File name:
        /// label's parent and top, and clicks Save or Open. The status is cleared before the click
        /// so an earlier Saved cannot end the wait.
        /// </summary>
        private static async Task ClickThroughDialog(WebView2 view, string button, string dialogTitle, string fileName, string statusAfter)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == dialogTitle);
                if (dialog == null)
                {
                    return;
                }
                timer.Dispose();
                List<Control> controls = Descendants(dialog).ToList();
                Control label = controls.First(c => c is Label && c.Text == "File name:");
                controls.OfType<ComboBox>().First(c => c.Parent == label.Parent && c.Top == label.Top).Text = fileName;
                controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
            };
            timer.Start();
            await Eval(view, "document.getElementById('status').textContent = ''; document.getElementById('" + button + "').click()");
            await Until(view, "document.getElementById('status').textContent.indexOf(" + Json.Serialize(statusAfter) + ") >= 0");
        }

        /// <summary>
        /// Depth first, with each control listed before its children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        [Fact]
        public void NavigationAwayFromTheStudioIsCancelled()
        {
            WithStudio(null, async view =>
            {
                // window.stayed survives only if the document is never replaced, so both asserts
                // fail if the navigation went through. The 1.5 second delay gives that navigation
                // time to happen.
                await Eval(view, "window.stayed = true; location.href = 'https://example.com/'");
                await Task.Delay(1500);
                Assert.Equal("https://frost.local/index.html", await Eval(view, "location.href"));
                Assert.Equal(true, await Eval(view, "window.stayed"));
            });
        }

        [Fact]
        public void ProjectGivenOnTheCommandLineOpens()
        {
            string project = Path.Combine(StartTests.NewTempFolder(), "poster.frostqr");
            File.WriteAllText(project, "{\"content\":\"FROST poster 42\",\"foreground\":\"#112233\"}");
            WithStudio(project, async view =>
            {
                await Until(view, "document.getElementById('content').value === 'FROST poster 42'");
                Assert.Equal("#112233", await Value(view, "foreground"));
                // More than 100 rect elements in the preview's SVG show that a code was drawn from
                // the loaded content.
                Assert.Equal(true, await Eval(view, Preview + ".querySelectorAll('svg rect').length > 100"));
                Assert.Equal("ScanGuard PASS", await Eval(view, Pill));
            });
        }

        [Fact]
        public void OpenProjectLoadsProjectsAndKeepsTheDesignForOtherFiles()
        {
            string folder = StartTests.NewTempFolder();
            File.WriteAllText(Path.Combine(folder, "menu.frostqr"), "{\"content\":\"menu of the day\",\"background\":\"#ffffee\"}");
            File.WriteAllText(Path.Combine(folder, "notes.json"), "shopping list");
            WithStudio(null, async view =>
            {
                await ClickThroughDialog(view, "open-project", "Open FROST QR Project (.frostqr)", Path.Combine(folder, "menu.frostqr"), "Opened menu.frostqr");
                Assert.Equal("menu of the day", await Value(view, "content"));
                Assert.Equal("#ffffee", await Value(view, "background"));

                // A file that is not a project only sets a status message and leaves the loaded
                // design unchanged.
                await ClickThroughDialog(view, "open-project", "Open FROST QR Project (.frostqr)", Path.Combine(folder, "notes.json"), "notes.json is not a FROST QR project");
                Assert.Equal("menu of the day", await Value(view, "content"));
            });
        }

        [Fact]
        public void SaveProjectAndExportPngWriteTheirFiles()
        {
            string folder = StartTests.NewTempFolder();
            WithStudio(null, async view =>
            {
                await Type(view, "content", "café opening hours");
                await ClickThroughDialog(view, "save-project", "Save FROST QR STUDIO Export", Path.Combine(folder, "cafe.frostqr"), "Saved");
                await ClickThroughDialog(view, "export-png", "Save FROST QR STUDIO Export", Path.Combine(folder, "cafe.png"), "Saved");
            });

            // The files are read after WithStudio has returned. The colours are the defaults,
            // since only the content was typed, and the first four bytes are the PNG signature
            // 0x89 P N G.
            var project = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "cafe.frostqr")));
            Assert.Equal("café opening hours", project["content"]);
            Assert.Equal("#0b1120", project["foreground"]);
            Assert.Equal("#f8fafc", project["background"]);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(Path.Combine(folder, "cafe.png")).Take(4));
        }

        [Fact]
        public void CopySvgLeavesThePreviewMarkupOnTheClipboard()
        {
            WithStudio(null, async view =>
            {
                await Eval(view, "document.getElementById('copy-svg').click()");
                await Until(view, "document.getElementById('status').textContent.indexOf('copied') >= 0");
                Assert.Equal(await Eval(view, Preview + ".innerHTML"), Clipboard.GetText());
            });
        }

        [Fact]
        public void ScanGuardFailsForEmptyContentAndUnreadableColours()
        {
            WithStudio(null, async view =>
            {
                await Type(view, "content", "");
                Assert.Equal("ScanGuard FAIL", await Eval(view, Pill));
                await Type(view, "content", "readable again");
                Assert.Equal("ScanGuard PASS", await Eval(view, Pill));
                // #f8fafc equals the default background seen in the save test, so the colours have
                // no contrast and the check fails again.
                await Type(view, "foreground", "#f8fafc");
                Assert.Equal("ScanGuard FAIL", await Eval(view, Pill));
            });
        }
    }
}
