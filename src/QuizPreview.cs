using System;
using System.IO;
using System.Windows.Forms;

namespace RalriVo
{
    // 离线 WinForms 录制入口：创建交互窗口并生成证据，无需在用户日常启动器中暴露。
    internal static class QuizPreview
    {
        /// <summary>
        /// Returns 0 only when every state passes. Any exception is written to layout-error.txt and
        /// gives 1, so a failed run leaves an error file and no pass marker.
        /// </summary>
        internal static int Run(string directory)
        {
            Directory.CreateDirectory(directory);
            // The pass marker is deleted before rendering, so it exists only if this run reaches
            // the final write in Render.
            File.Delete(Path.Combine(directory, "layout-checks.json"));
            try { return Render(directory); }
            catch (Exception exception)
            {
                File.WriteAllText(Path.Combine(directory, "layout-error.txt"), exception.ToString());
                return 1;
            }
        }

        private static int Render(string directory)
        {
            Directory.CreateDirectory(directory);
            // PreviewMode is static and is not reset here, so it stays set for every QuizDialog
            // created later in this process.
            QuizDialog.PreviewMode = true;
            AccountClient client = null;
            var state = new LauncherState
            {
                remaining_seconds = 1380,
                credits = new CreditWallet { balance = 12, reserved = 0, available = 12 },
                entry = new QuizEntryState { minimum_minutes = 10, locked = false },
                quiz_types = new string[] { "choice4" },
                level = "all",
                correct_credits = 1,
                wrong_credits = 1,
                credit_minutes = 1
            };
            var choice = new QuizQuestion { token = "t1", type = "choice4", prompt = "「early」的中文意思是哪一个？", hint = "/ˈɜːli/", choices = new QuizChoice[] {
                new QuizChoice { id = "A", text = "小心" }, new QuizChoice { id = "B", text = "早的" },
                new QuizChoice { id = "C", text = "整理床铺" }, new QuizChoice { id = "D", text = "保持" } } };
            var spell = new QuizQuestion { token = "t2", type = "spell", prompt = "「苹果」的英文怎么写？", hint = "I eat an ____ every day." };
            var wrong = new QuizAnswerResult { correct = false, awarded = true,
                word = "early", meaning = "早的；提前的", example = "I get up early every morning." };
            // A wrong-answer explanation must name both the word and its meaning. The
            // answer_meaning_checked flag in the JSON reports this check.
            string feedback = QuizDialog.ResultFeedback(wrong);
            if (!feedback.Contains(wrong.meaning) || !feedback.Contains(wrong.word)) throw new Exception("Missing answer explanation");
            // At 1.0 nothing is scaled. The other factors enlarge both the form bounds and the
            // fonts.
            foreach (float scale in new float[] { 1.0f, 1.25f, 1.5f })
            {
                using (var dialog = new QuizDialog(client, null, state))
                {
                    dialog.StartPosition = FormStartPosition.Manual;
                    // The far negative location keeps the real, shown window off screen while it
                    // still lays out and paints.
                    dialog.Location = new System.Drawing.Point(-20000, -20000);
                    // Control.Scale changes sizes and positions but not fonts, so fonts are scaled
                    // separately.
                    if (scale != 1.0f) { dialog.Scale(new System.Drawing.SizeF(scale, scale)); ScaleFonts(dialog, scale); }
                    dialog.Show();
                    Application.DoEvents();

                    // For example, 1.25 becomes "-125", giving file names like
                    // choice-right-125.png.
                    string suffix = "-" + ((int)(scale * 100));
                    dialog.PreviewState(choice, false, feedback + "\r\n时间已够进游戏门槛，可以进游戏啦！");
                    CheckLayout(dialog, 4);
                    Save(dialog, Path.Combine(directory, "choice-wrong" + suffix + ".png"));

                    dialog.PreviewState(choice, true, "答对了！（+1 积分）\r\n例句：I get up early every morning.");
                    CheckLayout(dialog, 4);
                    Save(dialog, Path.Combine(directory, "choice-right" + suffix + ".png"));

                    choice.type = "choice5";
                    choice.choices = new QuizChoice[] {
                        new QuizChoice { id = "A", text = "苹果" }, new QuizChoice { id = "B", text = "香蕉" },
                        new QuizChoice { id = "C", text = "面包" }, new QuizChoice { id = "D", text = "书包" },
                        new QuizChoice { id = "E", text = "早的" } };
                    dialog.PreviewState(choice, false, feedback);
                    CheckLayout(dialog, 5);
                    Save(dialog, Path.Combine(directory, "five-wrong" + suffix + ".png"));

                    dialog.PreviewState(spell, false, QuizDialog.ResultFeedback(new QuizAnswerResult
                    {
                        word = "apple", meaning = "苹果", correct = false, awarded = true,
                        example = "I eat an apple every day."
                    }));
                    // Zero means a spelling question, so CheckLayout skips the option-count test.
                    CheckLayout(dialog, 0);
                    Save(dialog, Path.Combine(directory, "spell-wrong" + suffix + ".png"));
                    dialog.Close();
                }
                choice.choices = new QuizChoice[] {
                    new QuizChoice { id = "A", text = "小心" }, new QuizChoice { id = "B", text = "早的" },
                    new QuizChoice { id = "C", text = "整理床铺" }, new QuizChoice { id = "D", text = "保持" } };
                choice.type = "choice4";
            }
            // This pass scales only the fonts, at a fixed client size, to test long question and
            // feedback text on its own.
            foreach (float scale in new float[] { 1.5f, 2.0f })
            {
                using (var dialog = new QuizDialog(client, null, state))
                {
                    dialog.StartPosition = FormStartPosition.Manual;
                    dialog.Location = new System.Drawing.Point(-20000, -20000);
                    ScaleFonts(dialog, scale);
                    dialog.ClientSize = new System.Drawing.Size(640, 660);
                    dialog.Show();
                    Application.DoEvents();
                    dialog.PreviewState(choice, false, "");
                    Field(dialog, "feedbackStrip").Visible = false;
                    // FitQuizLayout and the fields are found by private name. If one is renamed,
                    // reflection returns null, the call throws, and the run fails through Run's
                    // catch.
                    typeof(QuizDialog).GetMethod("FitQuizLayout",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(dialog, null);
                    ((Panel)Field(dialog, "viewport")).AutoScrollPosition = System.Drawing.Point.Empty;
                    CheckLayout(dialog, 4);
                    Save(dialog, Path.Combine(directory, "question-text-" + ((int)(scale * 100)) + ".png"));
                    dialog.PreviewState(choice, false, feedback + "\r\n时间已够进游戏门槛，可以进游戏啦！");
                    CheckLayout(dialog, 4);
                    Save(dialog, Path.Combine(directory, "feedback-text-" + ((int)(scale * 100)) + ".png"));

                    // At 520x480 the content must be taller than the viewport, so the small window
                    // has to offer vertical scrolling.
                    dialog.ClientSize = new System.Drawing.Size(520, 480);
                    CheckLayout(dialog, 4);
                    var small = (Panel)Field(dialog, "viewport");
                    if (small.AutoScrollMinSize.Height <= small.ClientSize.Height)
                        throw new Exception("Small window has no content scroll range");
                    dialog.Close();
                }
            }
            // The values are fixed text. The count 18 is the CheckLayout calls: 4 per dialog × 3
            // scales + 3 per dialog × 2 scales. Change these values whenever the loops change.
            File.WriteAllText(Path.Combine(directory, "layout-checks.json"),
                "{\"passed\":true,\"states\":18,\"scales\":[100,125,150],\"text_only_scales\":[150,200],\"small_viewport_scroll_checked\":true,\"answer_meaning_checked\":true}");
            return 0;
        }

        /// <summary>
        /// Multiplies the current size, so scaling the same tree twice compounds (1.5 then 1.5
        /// gives 2.25×).
        /// </summary>
        private static void ScaleFonts(Control control, float scale)
        {
            control.Font = new System.Drawing.Font(control.Font.FontFamily, control.Font.Size * scale, control.Font.Style);
            foreach (Control child in control.Controls) ScaleFonts(child, scale);
        }

        /// <summary>
        /// Reads a private QuizDialog field by name. An unknown name makes GetField return null,
        /// and the call then throws.
        /// </summary>
        private static Control Field(QuizDialog dialog, string name)
        {
            return (Control)typeof(QuizDialog).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dialog);
        }

        /// <summary>
        /// Every named control must be visible and lie wholly inside its parent, and its wrapped
        /// text must fit its height. choices is the expected option count, and 0 skips that count
        /// test.
        /// </summary>
        private static void CheckLayout(QuizDialog dialog, int choices)
        {
            Application.DoEvents();
            string[] names = { "readWord", "speak", "next", "feedbackText", "timeChip", "creditChip", "gateChip", "word", "question", "hint", "rule" };
            for (int index = 0; index < names.Length; index++)
            {
                string name = names[index];
                Control control = Field(dialog, name);
                // && binds tighter than ||, so readWord and feedbackText are checked only while
                // the feedback strip is visible.
                if (Field(dialog, "feedbackStrip").Visible || name != "readWord" && name != "feedbackText")
                {
                    if (control.Visible && control.Parent.ClientRectangle.Contains(control.Bounds))
                    {
                        // next and rule are measured against the whole dialog. All other controls
                        // are measured against the scrolling viewport.
                        Control boundaryOwner = name == "next" || name == "rule" ? dialog : Field(dialog, "viewport");
                        var visible = boundaryOwner.RectangleToScreen(boundaryOwner.ClientRectangle);
                        var screen = control.RectangleToScreen(control.ClientRectangle);
                        if (screen.Left < visible.Left || screen.Right > visible.Right)
                            throw new Exception(name + " outside viewport horizontally: " + screen + " vs " + visible + " root=" + Field(dialog, "root").Size);
                    }
                    else throw new Exception(name + " clipped: " + control.Bounds + " parent=" + control.Parent.ClientRectangle);
                    if (control is Label && !string.IsNullOrEmpty(control.Text) &&
                        TextRenderer.MeasureText(control.Text, control.Font,
                        new System.Drawing.Size(control.Width, int.MaxValue), TextFormatFlags.WordBreak).Height > control.Height)
                        throw new Exception(name + " text clipped");
                    // Buttons get 8 px less width and 4 px less height for their borders before
                    // the caption must fit.
                    if (control is Button && TextRenderer.MeasureText(control.Text, control.Font,
                        new System.Drawing.Size(control.Width - 8, int.MaxValue), TextFormatFlags.WordBreak).Height > control.Height - 4)
                        throw new Exception(name + " caption clipped");
                }
            }
            var feedback = Field(dialog, "feedbackText");
            if (feedback.Bounds.IntersectsWith(Field(dialog, "readWord").Bounds))
                throw new Exception("Feedback overlaps its read button");
            var feedbackSize = TextRenderer.MeasureText(feedback.Text, feedback.Font, new System.Drawing.Size(feedback.Width, int.MaxValue), TextFormatFlags.WordBreak);
            if (feedback.Visible && feedbackSize.Height > feedback.Height)
                throw new Exception("Feedback text clipped");
            var options = Field(dialog, "options");
            if (choices > 0 && options.Controls.Count != choices) throw new Exception("Missing choice");
            foreach (Control child in options.Controls)
                if (!options.ClientRectangle.Contains(child.Bounds))
                    throw new Exception("Option clipped: " + child.Bounds + " in " + options.ClientRectangle);
            var strip = Field(dialog, "feedbackStrip");
            var bounds = strip.RectangleToScreen(strip.ClientRectangle);
            var next = Field(dialog, "next").RectangleToScreen(Field(dialog, "next").ClientRectangle);
            var viewport = Field(dialog, "viewport");
            // Only the part of the strip visible inside the viewport counts, so a strip scrolled
            // out of view cannot collide with next.
            bounds = System.Drawing.Rectangle.Intersect(bounds, viewport.RectangleToScreen(viewport.ClientRectangle));
            if (strip.Visible && bounds.IntersectsWith(next))
                throw new Exception("Next overlaps feedback");
            var form = dialog.RectangleToScreen(dialog.ClientRectangle);
            if (!form.Contains(next)) throw new Exception("Next outside visible window: " + next + " form=" + form + " footer=" + Field(dialog, "actions").Bounds);
        }

        private static void Save(Form form, string path)
        {
            // Pending layout and paint are flushed first so the bitmap matches the state just
            // applied.
            Application.DoEvents();
            using (var image = new System.Drawing.Bitmap(form.Width, form.Height))
            {
                // Captures the full window size, non-client area included.
                form.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
