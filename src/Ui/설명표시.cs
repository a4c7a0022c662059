using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SupportConsole.Ui
{
    /* 설명표시 — 항목 옆에 두는 작은 동그라미 'i'. 마우스를 두면 풍선으로 설명이 뜬다.
         설명이 없으면 풍선을 두지 않는다. */

    /// <summary>표의 머리·값 글에 설명을 덧붙이는 작은 표시(설명표시.붙이기).</summary>
    public class 설명표시 : Border
    {
        /// <summary>풍선의 가장 큰 너비.</summary>
        public const double 풍선너비 = 320.0;

        public 설명표시()
        {
            Width = Height = 16;
            CornerRadius = new CornerRadius(8);
            BorderThickness = new Thickness(1.5);
            Background = Brushes.Transparent;
            Margin = new Thickness(6, 0, 0, 0);
            VerticalAlignment = VerticalAlignment.Center;
            Cursor = Cursors.Help;
            SetResourceReference(BorderBrushProperty, "색.강조");
            var i = new TextBlock { Text = "i", FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            i.SetResourceReference(TextBlock.ForegroundProperty, "색.강조");
            Child = i;
            /* 풍선이 빨리 뜨고 오래 머물게 한다. */
            ToolTipService.SetInitialShowDelay(this, 200);
            ToolTipService.SetShowDuration(this, 60000);
        }

        /// <summary>설명이 있으면 줄바꿈되는 글 하나를 담은 풍선을 두고, 없으면 풍선을 치운다.</summary>
        void 풍선만들기()
        {
            if (!string.IsNullOrEmpty(설명))
            {
                var 풍선 = new ToolTip
                {
                    MaxWidth = 풍선너비,
                    Content = new TextBlock { Text = 설명, TextWrapping = TextWrapping.Wrap },
                };
                ToolTip = 풍선;
            }
            else ToolTip = null;
        }

        /// <summary>설명 — ⓘ 풍선에 보일 설명.</summary>
        public static readonly DependencyProperty 설명Property =
            DependencyProperty.Register(nameof(설명), typeof(string), typeof(설명표시),
                new PropertyMetadata(null, (d, e) => ((설명표시)d).풍선만들기()));

        public string 설명
        {
            get { return (string)GetValue(설명Property); }
            set { SetValue(설명Property, value); }
        }

        /// <summary>글상자의 내용을 '짧은글'로 바꾸고, 긴 설명이 있으면 그 옆에 설명표시를 붙인다.</summary>
        public static void 붙이기(TextBlock 글상자, string 짧은글, string 긴설명)
        {
            글상자.Inlines.Clear();
            글상자.Inlines.Add(new Run(짧은글));
            if (!string.IsNullOrEmpty(긴설명))
                글상자.Inlines.Add(new InlineUIContainer(new 설명표시 { 설명 = 긴설명 })
                { BaselineAlignment = BaselineAlignment.Center });
        }
    }
}
