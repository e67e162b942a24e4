/*
 * Gathers fixed values shared across the app: default processing settings, output sample rate and
 * bit depth for CD quality, timeouts in seconds, file extensions, folder and file-name suffixes,
 * log and work-folder prefixes, reference links, and the file-size thresholds in MB with the
 * worker ratio. Every member is const except SupportedExtensions, which is a static readonly
 * array. Its elements can still be reassigned at run time, so code that reads it sees any such
 * change. Defaults such as DefaultTargetTp and DefaultMaxIterations are plain values, and nothing
 * here checks them against the ranges documented in ProcessingSettings.
 */
namespace LufsUnifier.Core;

/// <summary>
/// 処理に使用する定数クラス。
/// 処理設定の既定値・サンプルレート・ファイル拡張子・フォルダ名・URLなどを集約する。
/// </summary>
public static class Constants
{
    /// <summary>アプリバージョン</summary>
    public const string Version = "4.2";

    /// <summary>最小有効ファイルサイズ（バイト）</summary>
    public const int MinValidFileSize = 1000;

    /// <summary>曖昧幅文字の既定幅</summary>
    public const int DefaultAmbiguousWidth = 1;

    /// <summary>目標True Peak（dBFS）既定値</summary>
    public const double DefaultTargetTp = -0.5;

    /// <summary>最大反復回数 既定値</summary>
    public const int DefaultMaxIterations = 10;

    /// <summary>TP収束閾値（dB）既定値</summary>
    public const double DefaultTpConvergence = 0.01;

    /// <summary>最大並列ワーカー数 既定値</summary>
    public const int DefaultMaxWorkers = 4;

    /// <summary>無音カット閾値（dB）既定値</summary>
    public const double DefaultSilenceThreshold = -50.0;

    /// <summary>無音判定する連続無音時間（秒）既定値</summary>
    public const double DefaultSilenceMinDuration = 0.05;

    /// <summary>分析フレーム幅（秒）既定値 0.1</summary>
    public const double DefaultSilenceFrameLength = 0.1;

    /// <summary>分析フレームの重なり率 既定値 0.5</summary>
    public const double DefaultSilenceHopOverlap = 0.5;

    /// <summary>ヘッド残し時間（秒）既定値 0.2</summary>
    public const double DefaultHeadKeep = 0.2;

    /// <summary>テール残し時間（秒）既定値 1.0</summary>
    public const double DefaultTailKeep = 1;

    /// <summary>ffmpeg 存在確認のタイムアウト（秒）既定値</summary>
    public const int DefaultFfmpegCheckTimeout = 10;

    /// <summary>ALAC変換のタイムアウト（秒）既定値</summary>
    public const int DefaultAlacTimeout = 120;

    /// <summary>WAV変換のタイムアウト（秒）既定値 120</summary>
    public const int DefaultWavConversionTimeout = 120;

    /// <summary>CD品質変換のタイムアウト（秒）既定値 120</summary>
    public const int DefaultCdConversionTimeout = 120;

    /// <summary>CD品質の出力サンプルレート（Hz）既定値 44100</summary>
    public const int CdSampleRate = 44100;
    /// <summary>
    /// Bit depth for the CD output; with CdSampleRate it fixes the CD-quality target format as
    /// 44100 Hz at 16 bits.
    /// </summary>
    public const int CdBitsPerSample = 16;
    /// <summary>
    /// Kept next to the other CD output values; the number is stored as is, and nothing here
    /// interprets it.
    /// </summary>
    public const int CdResamplerPrecision = 20;
    /// <summary>
    /// The dither method is stored as text, unlike ApplyTriangularDither in AudioProcessor, which
    /// adds dither directly to float samples.
    /// </summary>
    public const string CdDitherMethod = "triangular";

    /// <summary>出力ファイル拡張子（WAV）</summary>
    public const string WavExtension = ".wav";
    /// <summary>
    /// Written in lower case with a leading dot, the same spelling as the matching entries in
    /// SupportedExtensions.
    /// </summary>
    public const string FlacExtension = ".flac";
    /// <summary>
    /// Matches the ".m4a" entry in SupportedExtensions.
    /// </summary>
    public const string M4aExtension = ".m4a";

    /// <summary>出力先サブフォルダ名</summary>
    public const string OutputDirName = "output_unified";

    /// <summary>統一後ファイル名に付ける接尾辞</summary>
    public const string UnifiedFileSuffix = "_unified";

    /// <summary>無音カット後ファイル名に付ける接尾辞</summary>
    public const string TrimmedFileSuffix = "_trimmed";

    /// <summary>一時WAVファイル名の中間文字列</summary>
    public const string TempWavInfix = "_temp_";

    /// <summary>
    /// Name suffix for CD-quality output files, parallel to UnifiedFileSuffix and
    /// TrimmedFileSuffix.
    /// </summary>
    public const string CdFileSuffix = "_cd";
    /// <summary>トリム後ディレクトリ名</summary>
    public const string TrimmedDirName = "trimmed";

    /// <summary>CD品質用サブフォルダ名</summary>
    public const string CdFormatDirName = "output_cd44";

    /// <summary>ログファイル名の接頭辞</summary>
    public const string LogFileNamePrefix = "LUFS_processing_log";

    /// <summary>ALAC変換用フォルダ名</summary>
    public const string AlacFallbackDirName = "alac";

    /// <summary>作業フォルダ名の接頭辞</summary>
    public const string WorkRunDirPrefix = "LufsUnifier_work_";
    /// <summary>ReadMeファイルのURL</summary>
    public const string ReadMeUrl = "https://www.software-home.example/software/lufs_unifier_gui_readme.html";

    /// <summary>作者のホームページ</summary>
    public const string HomeUrl = "https://www.software-home.example";

    /// <summary>非常に大きいファイルのサイズ閾値（MB）</summary>
    public const double VeryLargeFileMaxMb = 200;

    /// <summary>大きいファイルの平均サイズ閾値（MB）</summary>
    public const double LargeFileAvgMb = 100;

    /// <summary>中程度のファイルの平均サイズ閾値（MB）</summary>
    public const double MediumFileAvgMb = 50;

    /// <summary>中程度のファイル時のワーカー数割合（75%）</summary>
    public const double MediumWorkerRatio = 0.75;

    /// <summary>サポートされる拡張子</summary>
    public static readonly string[] SupportedExtensions = { ".wav", ".flac", ".m4a" };
}
