// Stand-in for Android.Text (Mono.Android), all but ClipboardManager: text paint, StaticLayout (word-wraps text to a
// width with SkiaSharp's font metrics and draws it aligned), and the text-changed event arguments.
using System;
using System.Collections.Generic;
using Android.Graphics;
using SkiaSharp;

namespace Android.Text
{
    public class TextPaint : Paint { }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text) { Text = text; }
        public IEnumerable<char> Text { get; }
    }

    public class Layout : IDisposable
    {
        public enum Alignment { AlignNormal, AlignOpposite, AlignCenter }

        public void Dispose() { }
    }

    public class StaticLayout : Layout
    {
        readonly List<string> lines = new List<string>();
        readonly List<float> baselines = new List<float>();
        readonly TextPaint paint;
        readonly int width;
        readonly Alignment align;
        readonly int height;

        /// <summary>Breaks the text into lines no wider than width (at spaces where it can, else inside a word);
        /// '\n' ends a paragraph. Each line is (descent - ascent) * spacingMult + spacingAdd high.</summary>
        public StaticLayout(string source, TextPaint paint, int width, Alignment align, float spacingMult, float spacingAdd, bool includePad)
        {
            this.paint = paint; this.width = width; this.align = align;
            using (SKFont font = paint.ToSKFont())
            {
                foreach (string para in (source ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                    Wrap(font, para);
                font.GetFontMetrics(out SKFontMetrics m);
                float y = 0;
                for (int i = 0; i < lines.Count; i++)
                {
                    float ascent = includePad && i == 0 ? m.Top : m.Ascent;
                    float descent = includePad && i == lines.Count - 1 ? m.Bottom : m.Descent;
                    baselines.Add(y - ascent);
                    y += (float)Math.Ceiling((descent - ascent) * spacingMult + spacingAdd);
                }
                height = (int)y;
            }
        }

        void Wrap(SKFont font, string para)
        {
            int start = 0;
            while (true)
            {
                int end = start;
                int lastSpace = -1;
                while (end < para.Length && font.MeasureText(para.Substring(start, end - start + 1).TrimEnd()) <= width)
                {
                    if (para[end] == ' ') lastSpace = end;
                    end++;
                }
                if (end == para.Length) { lines.Add(para.Substring(start)); return; }
                if (lastSpace >= start) end = lastSpace + 1;
                else if (end == start) end++;
                lines.Add(para.Substring(start, end - start));
                start = end;
            }
        }

        public int Height => height;

        public void Draw(Canvas canvas)
        {
            using (SKFont font = paint.ToSKFont())
            using (SKPaint p = paint.ToSK())
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i].TrimEnd();
                    float free = width - font.MeasureText(line);
                    // AlignNormal always starts at the left and AlignOpposite at the right, as for
                    // left-to-right text, while Android swaps them for right-to-left paragraphs.
                    float x = align == Alignment.AlignCenter ? free / 2 : align == Alignment.AlignOpposite ? free : 0;
                    canvas.Sk.DrawText(line, x, baselines[i], SKTextAlign.Left, font, p);
                }
            }
        }
    }
}
