using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace LanSniffer
{
    // 企业级浅色主题：统一的色彩 / 字体 / 图形工具
    internal static class Theme
    {
        // 中性色（整体偏冷灰蓝的浅灰白）
        public static readonly Color Background = Color.FromArgb(0xF4, 0xF6, 0xFA);      // 页面背景
        public static readonly Color Card = Color.White;                                 // 卡片背景
        public static readonly Color Border = Color.FromArgb(0xE2, 0xE7, 0xF0);          // 卡片边框 / 分隔线
        public static readonly Color BorderStrong = Color.FromArgb(0xD1, 0xDA, 0xE7);    // 强调边框
        public static readonly Color Text = Color.FromArgb(0x1F, 0x2A, 0x3A);            // 主文字
        public static readonly Color TextSecondary = Color.FromArgb(0x67, 0x74, 0x88);   // 次要文字
        public static readonly Color TextMuted = Color.FromArgb(0x91, 0x9C, 0xAC);       // 弱化文字 / 时间戳

        // 主色 / 语义色
        public static readonly Color Primary = Color.FromArgb(0x25, 0x63, 0xEB);         // 主色 / 按钮 / 选中
        public static readonly Color PrimaryHover = Color.FromArgb(0x1D, 0x4E, 0xD8);
        public static readonly Color PrimaryPressed = Color.FromArgb(0x1E, 0x40, 0xAF);
        public static readonly Color Success = Color.FromArgb(0x28, 0xA6, 0x70);
        public static readonly Color SuccessHover = Color.FromArgb(0x1F, 0x91, 0x60);
        public static readonly Color Danger = Color.FromArgb(0xDC, 0x54, 0x54);
        public static readonly Color DangerHover = Color.FromArgb(0xC9, 0x44, 0x44);
        public static readonly Color Warning = Color.FromArgb(0xEB, 0xAB, 0x3D);
        public static readonly Color WarningText = Color.FromArgb(0xB2, 0x76, 0x0F);    // 警告文字：深琥珀色，白底可读

        public static readonly Color SuccessSoft = Color.FromArgb(0xEB, 0xF8, 0xF2);     // 柔和绿（状态胶囊）
        public static readonly Color DangerSoft = Color.FromArgb(0xFD, 0xF0, 0xF0);      // 柔和红
        public static readonly Color WarningSoft = Color.FromArgb(0xFF, 0xF8, 0xE8);     // 柔和橙
        public static readonly Color InfoSoft = Color.FromArgb(0xEE, 0xF4, 0xFF);        // 柔和蓝
        public static readonly Color SurfaceAlt = Color.FromArgb(0xF8, 0xFA, 0xFD);      // 交替行 / 悬浮底

        public static readonly Color Divider = Color.FromArgb(0xEE, 0xF2, 0xF8);
        public static readonly Color Local = Color.FromArgb(0xF5, 0xB8, 0x41);           // 本机主机条
        public static readonly Color Accent = Color.FromArgb(0x0E, 0xA5, 0xE9);         // 强调色

        public static readonly Color SevHigh = Color.FromArgb(0xD6, 0x45, 0x45);
        public static readonly Color SevMedium = Color.FromArgb(0xE2, 0x8D, 0x1B);
        public static readonly Color SevLow = Color.FromArgb(0x40, 0x80, 0xC4);
        public static readonly Color SevInfo = Color.FromArgb(0x78, 0x84, 0x94);

        // 字体（中文用 UI 字体，数值 / 标识符用等宽）
        public static Font Mono(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Consolas", size, style, GraphicsUnit.Point);
        }

        public static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point);
        }

        public static Font NumberFont(float size, FontStyle style = FontStyle.Bold)
        {
            return new Font("Segoe UI", size, style, GraphicsUnit.Point);
        }

        // 圆角矩形路径
        public static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
        {
            var path = new GraphicsPath();
            // A non-positive size yields an empty path, which fills to nothing instead of failing.
            if (bounds.Width <= 0f || bounds.Height <= 0f)
            {
                return path;
            }

            // The radius is clamped to half the shorter side, so a 10 px high bar with radius 5
            // gets fully round ends and a 4 px wide one gets radius 2.
            radius = Math.Max(0f, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2f));
            // A near-zero radius falls back to a plain rectangle.
            if (radius <= 0.1f)
            {
                path.AddRectangle(bounds);
                return path;
            }

            float diameter = radius * 2f;
            var arc = new RectangleF(bounds.X, bounds.Y, diameter, diameter);
            // Corners run clockwise from the top-left, and each added arc is joined to the
            // previous one by a straight edge.
            path.AddArc(arc, 180f, 90f);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = bounds.X;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        // 颜色渐变混合
        public static Color Blend(Color first, Color second, float amount)
        {
            // Amount is clamped to 0–1, so 0 returns first and 1 returns second. Channels are
            // truncated, so 0 and 255 blended at 0.5 give 127.
            amount = Math.Max(0f, Math.Min(1f, amount));
            return Color.FromArgb(
                (int)(first.A + (second.A - first.A) * amount),
                (int)(first.R + (second.R - first.R) * amount),
                (int)(first.G + (second.G - first.G) * amount),
                (int)(first.B + (second.B - first.B) * amount));
        }

        /// <summary>
        /// Keep the three severity maps in step; anything but High, Medium or Low gets the info
        /// styling.
        /// </summary>
        public static Color SeverityColor(Severity s)
        {
            switch (s)
            {
                case Severity.High: return SevHigh;
                case Severity.Medium: return SevMedium;
                case Severity.Low: return SevLow;
                default: return SevInfo;
            }
        }

        public static Color SeveritySoft(Severity s)
        {
            switch (s)
            {
                case Severity.High: return DangerSoft;
                case Severity.Medium: return WarningSoft;
                case Severity.Low: return InfoSoft;
                default: return SurfaceAlt;
            }
        }

        public static string SeverityText(Severity s)
        {
            switch (s)
            {
                case Severity.High: return "高";
                case Severity.Medium: return "中";
                case Severity.Low: return "低";
                default: return "提示";
            }
        }
    }
}
