using System.Globalization;
using System.IO;
using System.Threading;
using App.Text;
using Updater;
using Xunit;

namespace Tests
{
    public class LocalizerTests
    {
        [Fact]
        public void EachLanguageChoiceTranslatesUiTextsAndStatusMessages()
        {
            string directory = Path.Combine(Path.GetTempPath(), "guadian-language-" + Path.GetRandomFileName());
            string status = StringTable.LazyString340() + "80070005" + StringTable.LazyString348();
            var expected = new[]
            {
                new[] { "auto", "重新識別", "找不到目標程式", "無法存取媒體工作階段（錯誤 0x80070005）" },
                new[] { "zh-Hans", "重新识别", "未找到目标程序", "无法访问媒体会话（错误 0x80070005）" },
                new[] { "zh-Hant", "重新識別", "找不到目標程式", "無法存取媒體工作階段（錯誤 0x80070005）" },
                new[] { "en", "Detect again", "The target program was not found", "Could not access the media sessions (error 0x80070005)" },
                new[] { "ja", "再認識", "対象プログラムが見つかりません", "メディアセッションにアクセスできません（エラー 0x80070005）" },
                new[] { "ko", "다시 인식", "대상 프로그램을 찾을 수 없습니다", "미디어 세션에 액세스할 수 없습니다(오류 0x80070005)" },
            };
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
            try
            {
                Assert.Equal(Localizer.SupportedLanguages, System.Array.ConvertAll(expected, row => row[0]));
                foreach (string[] row in expected)
                {
                    Localizer.SaveLanguage(directory, row[0]);
                    Localizer.LoadSavedLanguage(directory);
                    Assert.Equal(row[0], Localizer.GetOverrideLanguage());
                    Assert.Equal(row[1], Localizer.Translate(StringTable.LazyString65()));
                    Assert.Equal(row[2], Localizer.Translate(StringTable.LoadText578()));
                    Assert.Equal(row[3], Localizer.Translate(status));
                }
                Assert.Equal("zh-Hans", Localizer.ResolveLanguage("zh-CN"));
                Assert.Equal("ja", Localizer.ResolveLanguage("ja-JP"));
                Assert.Equal("en", Localizer.ResolveLanguage("fr-FR"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
                Localizer.LoadSavedLanguage(Path.GetTempPath());
            }
        }
    }
}
