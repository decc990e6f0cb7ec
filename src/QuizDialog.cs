/*
 * Runs a vocabulary quiz in a modal dialog. It fetches a question on a worker thread and shows it
 * as clickable choice rows or a spelling box. It then submits the answer, shows scored feedback,
 * refreshes the launcher state and passes that state to StateChanged. FitQuizLayout rebuilds every
 * row height from measured text whenever the viewport resizes, a question appears or feedback
 * shows, and ResizeChoiceRows spreads the options panel's height over the choice rows. While
 * currentQuestion is non-null the dialog accepts an answer, and Submit clears it before its
 * network call. A SessionExpiredException from any call goes through HandleSessionFailure, which
 * raises SessionExpired and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace RalriVo {
  sealed class QuizDialog : Form {
    static readonly Color PageBack = Color.FromArgb(244, 247, 250);
    static readonly Color CardBack = Color.White;
    static readonly Color Ink = Color.FromArgb(26, 47, 63);
    static readonly Color Muted = Color.FromArgb(81, 98, 114);
    static readonly Color Line = Color.FromArgb(117, 138, 153);
    static readonly Color Teal = Color.FromArgb(41, 106, 87);
    static readonly Color Gold = Color.FromArgb(152, 109, 44);
    static readonly Color GoldSoft = Color.FromArgb(247, 240, 224);
    static readonly Color ChoiceHover = Color.FromArgb(236, 246, 242);
    static readonly Color ChoicePressed = Color.FromArgb(214, 234, 226);
    static readonly Color Bad = Color.FromArgb(166, 53, 47);
    static readonly Color BadSoft = Color.FromArgb(250, 236, 234);

    /// <summary>
    /// Static, so it applies to every instance: when set, Shown loads no question and SpeakText
    /// returns at once, leaving PreviewState to fill the dialog without network calls.
    /// </summary>
    internal static bool PreviewMode;

    readonly AccountClient client;
    readonly string token;
    readonly Label timeChip, creditChip, gateChip, word, question, hint;
    readonly Button speak;
    readonly Panel options;
    readonly Panel feedbackStrip;
    readonly Label feedbackText;
    readonly Button readWord, next;
    readonly Panel viewport;
    readonly TableLayoutPanel root, header, card, wordText, actions;
    readonly Label rule;
    /// <summary>
    /// Re-entry guard: FitQuizLayout resizes controls whose SizeChanged handlers call back into
    /// layout code.
    /// </summary>
    bool fittingLayout;
    /// <summary>
    /// Last known launcher state; it becomes null after a failed refresh or an expired session, and
    /// UpdateHeader then shows dashes.
    /// </summary>
    LauncherState state;
    /// <summary>
    /// Non-null only while a question is shown and unanswered; Submit and the hover and press
    /// colouring of choice rows check it.
    /// </summary>
    QuizQuestion currentQuestion;
    internal event Action<LauncherState> StateChanged;
    internal event Action SessionExpired;
    /// <summary>
    /// The word the replay button in the feedback strip speaks, set by ShowFeedback and possibly
    /// null.
    /// </summary>
    string lastWord;
    readonly RecordedVoicePlayer voice = new RecordedVoicePlayer(null);
    /// <summary>
    /// Set while a clip is fetched or started, so a second click cannot start an overlapping
    /// download.
    /// </summary>
    bool voiceBusy;
    readonly ToolTip voiceTip = new ToolTip();
    /// <summary>
    /// Keyed by a language prefix plus the text, so the same text in each language gets its own
    /// entry; the whole cache is emptied once it holds 64 entries.
    /// </summary>
    readonly Dictionary<string, byte[]> voiceCache = new Dictionary<string, byte[]>();

    /// <summary>
    /// Builds the flat teal action button used for "next" and for spelling submit; the hover and
    /// pressed colours are darker teals.
    /// </summary>
    static Button QuizAction(string label) {
      Button button = new Button {
        Text = label, AutoSize = false, Size = new Size(142, 44),
        FlatStyle = FlatStyle.Flat, BackColor = Teal, ForeColor = Color.White,
        Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
        Margin = new Padding(10, 0, 0, 0), Cursor = Cursors.Hand, UseVisualStyleBackColor = false
      };
      button.FlatAppearance.BorderSize = 0;
      button.FlatAppearance.MouseOverBackColor = Color.FromArgb(34, 90, 74);
      button.FlatAppearance.MouseDownBackColor = Color.FromArgb(29, 78, 64);
      return button;
    }

    /// <summary>
    /// Builds the control tree. The scrolling viewport holds the root table, whose rows are header,
    /// card, options and feedback. The actions footer is added to the form itself, so it stays
    /// outside the scroll area. The chips must exist before the closing call to UpdateHeader.
    /// </summary>
    internal QuizDialog(AccountClient client, string token, LauncherState start) {
      this.client = client;
      this.token = token;
      this.state = start;
      Text = "答题赚时间 · 方块英语";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
      ShowInTaskbar = false;
      AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
      BackColor = PageBack;
      Font = new Font("Microsoft YaHei UI", 10f);
      ClientSize = new Size(640, 660);

      viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = PageBack };
      // Root is not docked: FitQuizLayout sets its width and height, and the viewport scrolls when
      // that height exceeds the visible area.
      root = new TableLayoutPanel { Dock = DockStyle.None, Anchor = AnchorStyles.Top | AnchorStyles.Left, ColumnCount = 1, RowCount = 4, BackColor = PageBack, Height = 660 };
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 132f));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      // The feedback row starts at zero height; FitQuizLayout gives it height only while the strip
      // is visible.
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
      viewport.Controls.Add(root);
      Controls.Add(viewport);
      // Because FitQuizLayout returns while rule is null, a resize fired during construction does
      // nothing until the footer exists.
      viewport.SizeChanged += delegate { FitQuizLayout(); };

      header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(20, 12, 20, 8) };
      header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
      header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
      header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
      timeChip = Chip(Muted); creditChip = Chip(Gold); gateChip = Chip(Muted);
      gateChip.TextAlign = ContentAlignment.MiddleRight;
      header.Controls.Add(timeChip, 0, 0); header.Controls.Add(creditChip, 1, 0); header.Controls.Add(gateChip, 2, 0);
      root.Controls.Add(header, 0, 0);

      card = new TableLayoutPanel {
        Dock = DockStyle.Fill, BackColor = CardBack, ColumnCount = 2, RowCount = 1,
        Margin = new Padding(20, 6, 20, 4), Padding = new Padding(22, 10, 18, 10)
      };
      card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      // This fixed column holds the speak button; FitQuizLayout widens it to the button's measured
      // text.
      card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f));

      wordText = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
      wordText.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      wordText.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
      wordText.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
      wordText.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      word = new Label {
        Text = "…", Font = new Font("Microsoft YaHei UI", 22f, FontStyle.Bold),
        ForeColor = Ink, Dock = DockStyle.Fill, Margin = Padding.Empty,
        TextAlign = ContentAlignment.MiddleLeft
      };
      question = new Label {
        Text = "", Font = new Font("Microsoft YaHei UI", 11f),
        ForeColor = Ink, Dock = DockStyle.Fill, Margin = Padding.Empty,
        TextAlign = ContentAlignment.MiddleLeft
      };
      hint = new Label {
        Text = "", Font = new Font("Microsoft YaHei UI", 9.5f),
        ForeColor = Muted, Dock = DockStyle.Fill, Margin = Padding.Empty,
        TextAlign = ContentAlignment.TopLeft
      };

      speak = new Button {
        Text = "朗读单词", FlatStyle = FlatStyle.Flat,
        BackColor = Teal, ForeColor = Color.White, Dock = DockStyle.Top, Height = 42,
        Margin = new Padding(8, 4, 0, 0),
        Font = new Font("Microsoft YaHei UI", 10f), Cursor = Cursors.Hand, UseVisualStyleBackColor = false
      };
      speak.FlatAppearance.BorderSize = 0;
      speak.Click += delegate { SpeakQuestion(); };

      wordText.Controls.Add(word, 0, 0); wordText.Controls.Add(question, 0, 1); wordText.Controls.Add(hint, 0, 2);
      card.Controls.Add(wordText, 0, 0);
      card.Controls.Add(speak, 1, 0);
      root.Controls.Add(card, 0, 1);

      options = new Panel {
        Dock = DockStyle.Fill, Padding = new Padding(20, 4, 20, 2), BackColor = PageBack
      };
      // Keeps the choice rows sharing the options panel's height after every resize.
      options.SizeChanged += delegate { ResizeChoiceRows(); };
      root.Controls.Add(options, 0, 2);

      TableLayoutPanel feedbackLayout = new TableLayoutPanel {
        Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = false,
        Margin = new Padding(20, 2, 20, 2), BackColor = GoldSoft, Padding = new Padding(18, 12, 12, 12), Visible = false
      };
      feedbackLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      feedbackLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f));
      feedbackLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      // Stored as a Panel, so FitQuizLayout casts it back to TableLayoutPanel to size its button
      // column.
      feedbackStrip = feedbackLayout;
      feedbackText = new Label { Dock = DockStyle.Fill, AutoSize = false, Margin = Padding.Empty, Font = new Font("Microsoft YaHei UI", 10.5f), ForeColor = Ink };
      readWord = new Button {
        Text = "再听一遍", FlatStyle = FlatStyle.Flat,
        BackColor = Teal, ForeColor = Color.White, Dock = DockStyle.Top, Height = 36,
        Margin = new Padding(12, 0, 0, 0),
        Font = new Font("Microsoft YaHei UI", 9.5f), Cursor = Cursors.Hand, UseVisualStyleBackColor = false
      };
      readWord.FlatAppearance.BorderSize = 0;
      // Replays the word from the last feedback as English audio; SpeakText ignores an empty or
      // null word.
      readWord.Click += delegate { SpeakText(lastWord, false); };
      feedbackLayout.Controls.Add(feedbackText, 0, 0); feedbackLayout.Controls.Add(readWord, 1, 0);
      root.Controls.Add(feedbackStrip, 0, 3);

      actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 74, ColumnCount = 2, Padding = new Padding(20, 2, 20, 12) };
      actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
      actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      rule = new Label {
        Text = "答对 +1，答错 -1（最低 0）\r\n1 积分 = 1 分钟", Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted,
        Font=new Font("Microsoft YaHei UI",9f)
      };
      next = QuizAction("下一题 →");
      next.Dock = DockStyle.Fill;
      // The strip is hidden first so the next layout pass collapses its row while the new question
      // loads.
      next.Click += delegate { feedbackStrip.Visible=false; LoadQuestion(); };
      actions.Controls.Add(rule, 0, 0); actions.Controls.Add(next, 1, 0);
      Controls.Add(actions);
      KeyPreview = true;
      KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
      UpdateHeader();
      // Releases the player and tooltip when the form closes; the audio cache is simply dropped
      // with the form.
      FormClosed += delegate { voice.Dispose(); voiceTip.Dispose(); };
      // The first question is fetched once the form is shown; in preview mode the caller fills the
      // dialog through PreviewState instead.
      Shown += delegate { if (!PreviewMode) LoadQuestion(); };
    }

    static Label Chip(Color tone) {
      return new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
        ForeColor=tone, Font=new Font("Microsoft YaHei UI",10f,FontStyle.Bold) };
    }

    /// <summary>
    /// Fetches audio on a worker thread unless cached, then plays it. IsDisposed is checked after
    /// each await because the dialog may close meanwhile. On success the button texts and tooltips
    /// are reset, undoing any earlier retry labels. A session failure closes the form. Any other
    /// failure relabels both buttons as retry and sets explanatory tooltips. The finally block
    /// always clears voiceBusy.
    /// </summary>
    async void SpeakText(string text, bool chinese) {
      if(string.IsNullOrWhiteSpace(text) || PreviewMode || voiceBusy) return;
      voiceBusy=true; speak.Enabled=readWord.Enabled=false;
      try{
        string key=(chinese?"zh:":"en:")+text;
        byte[] mp3;
        if(!voiceCache.TryGetValue(key, out mp3)){
          mp3=await Task.Run(()=>client.DownloadAudio(token, text, chinese?"zh":"en"));
          if(IsDisposed) return;
          // Example: with 64 entries cached, the next new key empties the cache, which then holds
          // only that key.
          if(voiceCache.Count>=64) voiceCache.Clear();
          voiceCache[key]=mp3;
        }
        if(IsDisposed) return;
        // The player receives the cache key and a delegate returning the downloaded bytes.
        voice.Play(key, delegate{ return mp3; });
        speak.Text="朗读单词"; readWord.Text="再听一遍";
        voiceTip.SetToolTip(speak,"播放录音"); voiceTip.SetToolTip(readWord,"再次播放相同录音");
      }catch(Exception exception){
        if(HandleSessionFailure(exception)) return;
        if(!IsDisposed) speak.Text=readWord.Text="重试朗读";
        if(!IsDisposed) voiceTip.SetToolTip(speak,"录音播放未完成，请重试。");
        if(!IsDisposed) voiceTip.SetToolTip(readWord,"录音播放未完成，请重试。");
      }finally{
        voiceBusy=false;
        if(!IsDisposed) speak.Enabled=readWord.Enabled=true;
      }
    }
    /// <summary>
    /// A spelling question reads its prompt aloud in Chinese; any other type reads the displayed
    /// word in English.
    /// </summary>
    void SpeakQuestion(){
      if(currentQuestion==null) return;
      if(currentQuestion.type=="spell") SpeakText(currentQuestion.prompt,true);
      else SpeakText(word.Text,false);
    }

    /// <summary>
    /// Refreshes the three chips from state, falling back to dashes when state or a section is
    /// missing.
    /// </summary>
    void UpdateHeader() {
      creditChip.Text = state != null && state.credits != null
        ? "积分 " + state.credits.available : "积分 —";
      if (state != null && state.remaining_seconds.HasValue) {
        // Negative seconds clamp to 0, then floor to minutes: 5430 s gives 90 minutes, shown as 1
        // hour 30 minutes; 3599 s gives 59 minutes, shown in minutes only.
        int remaining = Math.Max(0, state.remaining_seconds.Value) / 60;
        timeChip.Text = "今日剩余 " + (remaining >= 60
          ? (remaining / 60) + " 小时 " + (remaining % 60) + " 分"
          : remaining + " 分钟");
      } else timeChip.Text = "今日剩余 —";
      // When locked, the gate chip shows the required minutes in red. When unlocked with a minimum
      // above 0, it shows the ready text in teal. A minimum of 0 leaves it blank.
      int gate = state != null && state.entry != null ? state.entry.minimum_minutes : 0;
      if (state != null && state.entry != null && state.entry.locked) {
        gateChip.Text = "需满 " + gate + " 分钟"; gateChip.ForeColor = Bad;
      } else { gateChip.Text = gate > 0 ? "可进游戏" : ""; gateChip.ForeColor = Teal; }
    }

    /// <summary>
    /// Fills the card and rebuilds the options panel for a question. For non-spelling questions the
    /// brackets and quotes are stripped and the prompt is cut before the fixed question phrase; the
    /// word label keeps the whole text when that phrase is absent or at the start. SpeakQuestion
    /// later reads the word label aloud.
    /// </summary>
    void ShowQuestion(QuizQuestion q) {
      currentQuestion = q;
      if (q.type == "spell") {
        word.Text = "拼一拼"; question.Text = q.prompt;
      } else {
        string before = q.prompt == null ? "" : q.prompt.Replace("「", "").Replace("」", "").Replace("\"", "");
        int at = before.IndexOf("的中文意思是哪一个");
        word.Text = at > 0 ? before.Substring(0, at) : before;
        question.Text = "的中文意思是哪一个？";
      }
      hint.Text = q.hint ?? ""; speak.Enabled = true;
      while (options.Controls.Count > 0) options.Controls[0].Dispose();
      if (q.choices != null && q.choices.Length > 0) {
        // Initial row height, which ResizeChoiceRows adjusts later: a 300-pixel panel minus 6
        // padding over 4 choices gives 73; the floor is 40.
        int rowHeight = Math.Max(40, (options.ClientSize.Height - options.Padding.Vertical) / q.choices.Length);
        // Ratio of the word label's current font size to its 22-point design size, so choice fonts
        // scale with any change to it.
        float wordScale = word.Font.Size / 22f;
        foreach (QuizChoice choice in q.choices) {
          Panel row = new Panel { Dock = DockStyle.Top, Height = rowHeight,
            BackColor = CardBack, Padding = new Padding(14, 6, 14, 6), Margin = new Padding(0, 0, 0, 6),
            Cursor = Cursors.Hand };
          Label letter = new Label { Text = choice.id, Dock = DockStyle.Left, Width = 40,
            ForeColor=Gold, Font = new Font("Microsoft YaHei UI", 14f * wordScale, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter };
          Label text = new Label { Text = choice.text, Dock = DockStyle.Fill,
            ForeColor=Ink, Font = new Font("Microsoft YaHei UI", 12.5f * wordScale),
            TextAlign = ContentAlignment.MiddleLeft };
          // Docking is laid out from the end of the collection, so the letter docks Left first and
          // the text fills what remains.
          row.Controls.Add(text); row.Controls.Add(letter);
          row.MouseEnter += delegate { if (currentQuestion != null) row.BackColor = ChoiceHover; };
          row.MouseLeave += delegate { row.BackColor = CardBack; };
          row.MouseDown += delegate { if (currentQuestion != null) row.BackColor = ChoicePressed; };
          row.MouseUp += delegate { if (currentQuestion != null) row.BackColor = ChoiceHover; };
          // Mouse events over a child label do not reach the row, so each child repeats the row's
          // colouring and click handlers.
          foreach (Control child in row.Controls) {
            child.MouseEnter += delegate { if (currentQuestion != null) row.BackColor = ChoiceHover; };
            child.MouseLeave += delegate { row.BackColor = CardBack; };
            child.MouseDown += delegate { if (currentQuestion != null) row.BackColor = ChoicePressed; };
            child.MouseUp += delegate { if (currentQuestion != null) row.BackColor = ChoiceHover; };
            // Each iteration captures its own choice, so every row submits its own id.
            child.Click += async delegate { await Submit(choice.id, null); };
          }
          row.Click += async delegate { await Submit(choice.id, null); };
          options.Controls.Add(row);
          // With the newest row at index 0 and top docking laid out from the end, rows appear in
          // the choices' original order from top to bottom.
          options.Controls.SetChildIndex(row, 0);
        }
      } else {
        // With no choices, the question is answered by typing, through a text box and a submit
        // button.
        TextBox input = new TextBox { Dock = DockStyle.Top, Font = new Font("Consolas", 15f),
          Height = 42, Margin = new Padding(14, 8, 14, 4), Name="spellInput" };
        Button submit = QuizAction("提交拼写");
        submit.Dock = DockStyle.Top; submit.Height = 46;
        submit.Margin = new Padding(14, 6, 14, 4);
        submit.Click += async delegate { await Submit(null, input.Text); };
        input.KeyDown += async delegate(object s, KeyEventArgs e) {
          if (e.KeyCode == Keys.Return) {
            // Keeps the Enter key from reaching the text box. Because Submit returns once
            // currentQuestion is cleared, only the first of Enter and the button click is sent.
            e.SuppressKeyPress = true;
            await Submit(null, input.Text);
          }
        };
        options.Controls.Add(submit); options.Controls.Add(input);
        options.Controls.SetChildIndex(submit, 0); options.Controls.SetChildIndex(input, 0);
      }
      // The text box and button are not Panels, so ResizeChoiceRows leaves them alone; the view is
      // then scrolled back to the top.
      ResizeChoiceRows(); FitQuizLayout(); viewport.AutoScrollPosition=Point.Empty;
    }

    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // Never open larger than the screen's working area, so the action row
      // stays visible.
      Rectangle work = Screen.FromControl(this).WorkingArea;
      // Example: a 1024x600 working area caps the height at max(440, 544) = 544, while the width
      // stays 640 because max(420, 988) is larger.
      ClientSize = new Size(Math.Min(ClientSize.Width, Math.Max(420, work.Width - 36)),
        Math.Min(ClientSize.Height, Math.Max(440, work.Height - 56)));
      FitQuizLayout();
    }

    /// <summary>
    /// Measures the label's text wrapped at its width, with a 100-pixel minimum, plus 6 pixels;
    /// empty text gives 0, so a missing hint takes no space.
    /// </summary>
    static int TextHeight(Label label) {
      if (string.IsNullOrEmpty(label.Text)) return 0;
      return TextRenderer.MeasureText(label.Text, label.Font,
        new Size(Math.Max(100, label.Width), int.MaxValue), TextFormatFlags.WordBreak).Height + 6;
    }

    /// <summary>
    /// First widens the button columns to fit their measured text, since SpeakText may relabel
    /// them, then lays out once so the labels have real widths. It then sets the header, card,
    /// footer and feedback heights from wrapped text and sizes root so that long content scrolls.
    /// </summary>
    void FitQuizLayout() {
      if (fittingLayout || rule == null || viewport==null) return;
      fittingLayout = true;
      try {
        root.Width = Math.Max(320, viewport.Width - SystemInformation.VerticalScrollBarWidth - 2);
        card.ColumnStyles[1].Width = Math.Max(112, TextRenderer.MeasureText(speak.Text, speak.Font).Width + 28);
        ((TableLayoutPanel)feedbackStrip).ColumnStyles[1].Width = Math.Max(112, TextRenderer.MeasureText(readWord.Text, readWord.Font).Width + 28);
        speak.Height = Math.Max(42, TextRenderer.MeasureText(speak.Text, speak.Font).Height + 14);
        readWord.Height = Math.Max(36, TextRenderer.MeasureText(readWord.Text, readWord.Font).Height + 14);
        actions.ColumnStyles[1].Width = Math.Max(160, TextRenderer.MeasureText(next.Text, next.Font).Width + 30);
        root.PerformLayout();

        // Fixed rows would clip long words or hints at 125%/150% system DPI.
        // Size the question card from its own wrapped text; the controls were
        // designed at 96 DPI, so no extra per-monitor scaling is applied here.
        int wordHeight = Math.Max(38, TextHeight(word));
        int questionHeight = Math.Max(24, TextHeight(question));
        int hintHeight = TextHeight(hint);
        wordText.RowStyles[0].Height = wordHeight;
        wordText.RowStyles[1].Height = questionHeight;
        int headerHeight = Math.Max(54, Math.Max(TextHeight(timeChip),
          Math.Max(TextHeight(creditChip), TextHeight(gateChip))) + header.Padding.Vertical + 6);
        // Example: word 38, question 24, no hint and speak 42 give 62, plus 20 padding, 10 margin
        // and 8, for 100; the floor raises this to 110.
        int cardHeight = Math.Max(110, Math.Max(wordHeight + questionHeight + hintHeight, speak.Height)
          + card.Padding.Vertical + card.Margin.Vertical + 8);
        int footerHeight = Math.Max(74, Math.Max(TextHeight(rule),
          TextRenderer.MeasureText(next.Text, next.Font).Height + 20) + actions.Padding.Vertical);
        root.RowStyles[0].Height = headerHeight;
        root.RowStyles[1].Height = cardHeight;
        actions.Height = footerHeight;
        // The footer is pinned to the bottom of the client area and the viewport gets the rest, so
        // scrolled content never sits under the footer.
        actions.SetBounds(0, Math.Max(0, ClientSize.Height - footerHeight), ClientSize.Width, footerHeight);
        viewport.SetBounds(0, 0, ClientSize.Width, Math.Max(0, ClientSize.Height - footerHeight));
        // Counts choice rows and finds the tallest choice label's height plus 22, with 48 as the
        // minimum.
        int rows = 0, rowHeight = 48;
        foreach (Control c in options.Controls) {
          if (c is Panel) { rows++; foreach (Control label in c.Controls)
            rowHeight = Math.Max(rowHeight, TextRenderer.MeasureText(label.Text, label.Font).Height + 22); }
        }
        int feedbackHeight = feedbackStrip.Visible
          ? Math.Max(100, TextHeight(feedbackText) + feedbackStrip.Padding.Vertical + 6) : 0;
        root.RowStyles[3].Height = feedbackHeight;
        // Example: header 54, card 110, four rows of 48 plus 6 padding (198), no feedback and 12
        // spare give 374; the options part is never under 100.
        int contentHeight = headerHeight + cardHeight + Math.Max(100, rows * rowHeight + options.Padding.Vertical)
          + feedbackHeight + 12;
        // Short content is stretched to fill the viewport; taller content sets the scroll range.
        root.Height = Math.Max(viewport.ClientSize.Height, contentHeight);
        viewport.AutoScrollMinSize = new Size(0, root.Height);
        // A second layout pass fixes the options panel's final height before the rows are divided.
        root.PerformLayout(); ResizeChoiceRows();
      } finally { fittingLayout = false; }
    }

    /// <summary>
    /// Splits the options panel's inner height evenly over its Panel children, with at least 40
    /// each: 200 minus 6 over 4 rows gives 48. Suspending layout applies all heights in one pass.
    /// </summary>
    void ResizeChoiceRows() {
      int rows = 0;
      foreach (Control c in options.Controls) if (c is Panel) rows++;
      if (rows == 0) return;
      int height = Math.Max(40, (options.ClientSize.Height - options.Padding.Vertical) / rows);
      options.SuspendLayout();
      foreach (Control c in options.Controls) if (c is Panel) c.Height = height;
      options.ResumeLayout();
    }

    /// <summary>
    /// Returns true only for an expired session on a live form. It clears the question and the
    /// state so no answer can be sent, raises SessionExpired before closing, and callers stop when
    /// it returns true.
    /// </summary>
    bool HandleSessionFailure(Exception error) {
      if (!(error is SessionExpiredException) || IsDisposed) return false;
      currentQuestion = null; state = null;
      Action expired = SessionExpired;
      if (expired != null) expired();
      Close(); return true;
    }

    /// <summary>
    /// Clears the card and options and disables "next" before fetching on a worker thread. On
    /// failure it shows the error as feedback and re-enables "next", so the user can retry.
    /// </summary>
    async void LoadQuestion() {
      try {
        if(IsDisposed || Disposing) return;
        next.Enabled = false; while (options.Controls.Count > 0) options.Controls[0].Dispose();
        word.Text = "…"; question.Text = "正在出题…"; hint.Text = ""; speak.Enabled=false;
        currentQuestion = await Task.Run(() => client.NextQuestion(token));
      } catch (Exception error) {
        if (HandleSessionFailure(error) || IsDisposed) return;
        word.Text = "题目没有取到";
        question.Text = "";
        ShowFeedback(false, error.Message, null);
        next.Enabled = true;
        return;
      }
      // The form may have closed while the fetch ran.
      if (IsDisposed || Disposing) return;
      ShowQuestion(currentQuestion); next.Enabled = true;
    }
    /// <summary>
    /// The strip must be visible before FitQuizLayout runs, because hidden feedback gets zero
    /// height; the strip is then scrolled into view. The replay button is hidden when there is no
    /// word.
    /// </summary>
    void ShowFeedback(bool correct, string text, string wordToRead){
      feedbackStrip.Visible = true;
      feedbackStrip.BackColor=correct?GoldSoft:BadSoft;
      feedbackText.ForeColor=correct?Teal:Bad;
      feedbackText.Text=text;
      lastWord=wordToRead;
      readWord.Visible=!string.IsNullOrEmpty(wordToRead);
      FitQuizLayout(); viewport.ScrollControlIntoView(feedbackStrip);
    }

    /// <summary>
    /// The answer is the choice id, or the typed text when there is no id. A known refusal message
    /// silently loads a new question. Any other error shows feedback and also loads the next
    /// question. On success the feedback is shown first, then the launcher state is refreshed;
    /// "next" is re-enabled only after that attempt.
    /// </summary>
    async Task Submit(string id, string spelled) {
      if (currentQuestion == null) return;
      next.Enabled = false;
      // Clearing currentQuestion before the await makes later clicks or Enter presses return at
      // the first check and stops the hover colouring.
      string answer = id ?? spelled; QuizQuestion asked = currentQuestion; currentQuestion = null;
      QuizAnswerResult result;
      try {
        result = await Task.Run(() => client.AnswerQuestion(token, asked.token, answer));
      } catch (Exception error) {
        if (HandleSessionFailure(error) || IsDisposed) return;
        if (error.Message.Contains("过期") || error.Message.Contains("已答过") || error.Message.Contains("积分不够")) {
          // A refused/expired request cannot be scored later; force a fresh question.
          feedbackStrip.Visible=false; LoadQuestion(); return;
        }
        ShowFeedback(false, error.Message, null); LoadQuestion(); return;
      }
      if (IsDisposed || Disposing) return;
      ShowFeedback(result.correct, ResultFeedback(result), result.word);
      // State is refreshed only after the answer commits, and it may be
      // absent when the server or network is unavailable.
      LauncherState latest = null;
      // Any failure other than an expired session leaves latest null, and ApplyRefreshedState then
      // shows the not-refreshed credit text.
      try { latest = await Task.Run(() => client.GetLauncherState(token)); } catch (Exception exception){
        if(HandleSessionFailure(exception)) return; }
      if (IsDisposed || Disposing) return;
      ApplyRefreshedState(latest);
      next.Enabled = true;
      // Checked after every scored answer, so the note is appended each time the gate is open and
      // has a nonzero minimum.
      if (state != null && state.entry != null && !state.entry.locked && state.entry.minimum_minutes > 0)
        feedbackText.Text += "\r\n时间已够进游戏门槛，可以进游戏啦！";
    }

    /// <summary>
    /// A null result also replaces state, so the header falls back to dashes; StateChanged
    /// subscribers may receive null.
    /// </summary>
    void ApplyRefreshedState(LauncherState latest) {
      state = latest;
      UpdateHeader();
      if (latest == null || latest.credits == null) creditChip.Text = "积分暂未刷新";
      var changed = StateChanged; if (changed != null) changed(latest);
    }

    /// <summary>
    /// Renders a question and feedback without network calls. The replay word is a fixed sample for
    /// spelling questions and the raw prompt otherwise.
    /// </summary>
    internal void PreviewState(QuizQuestion q, bool correct, string feedback)
    {
      ShowQuestion(q); ShowFeedback(correct, feedback, q.type == "spell" ? "apple" : q.prompt);
    }

    /// <summary>
    /// Example: a wrong, scored answer for "apple" with a meaning and no example gives the
    /// wrong-answer text, "apple · " plus the meaning, and the minus-one note. The word and meaning
    /// appear only when wrong; an example line is appended either way, and unscored answers get the
    /// already-answered note.
    /// </summary>
    internal static string ResultFeedback(QuizAnswerResult result) {
      string note = result.awarded ? (result.correct ? "（+1 积分）" : "（-1 积分）") : "（今天这题已答过，不再计分）";
      string meaning = result.word + (string.IsNullOrEmpty(result.meaning) ? "" : " · " + result.meaning);
      string example = string.IsNullOrEmpty(result.example) ? "" : "\r\n例句：" + result.example;
      return (result.correct ? "答对了！" : "答错了，正确答案：" + meaning) + note + example;
    }
  }
}
