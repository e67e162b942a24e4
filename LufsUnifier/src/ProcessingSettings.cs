namespace LufsUnifier;

/// <summary>
/// 処理設定。
/// 処理時に使用する設定値を格納する。
/// </summary>
public class ProcessingSettings
{
    /// <summary>目標True Peak（dBFS）</summary>
    public double TargetTpDb { get; set; }

    /// <summary>最大反復回数（1-10）</summary>
    public int MaxIterations { get; set; }

    /// <summary>並列スレッド数（1-8）</summary>
    public int MaxWorkers { get; set; }

    /// <summary>True Peak 閾値（dB、0.01-1.0）</summary>
    public double TpConvergence { get; set; }

    /// <summary>無音カット機能を有効化するかどうか。既定 false</summary>
    public bool EnableSilenceTrimming { get; set; }

    /// <summary>無音カット閾値（dB、-80～-30）</summary>
    public double SilenceThresholdDb { get; set; }

    /// <summary>無音判定する連続無音時間（秒、0.01-1.0）</summary>
    public double MinSilenceDuration { get; set; }

    /// <summary>ヘッド残し時間（秒、0.1-5.0）</summary>
    public double HeadKeepDuration { get; set; }

    /// <summary>テール残し時間（秒、0.1-5.0）</summary>
    public double TailKeepDuration { get; set; }

    /// <summary>分析フレーム長（秒、0.05-0.2）</summary>
    public double FrameLength { get; set; }

    /// <summary>処理対象ディレクトリ（既定は空文字）</summary>
    public string WorkFolder { get; set; } = "";

    /// <summary>ALAC入力ファイルをWAVへ変換して処理するかどうか。既定 false</summary>
    public bool EnableAlacConversion { get; set; }

    /// <summary>CD品質変換を有効化するかどうか。既定 false</summary>
    public bool EnableCdFormat { get; set; }

    /// <summary>ログ保存を有効化するかどうか。既定 false</summary>
    public bool EnableSaveLog { get; set; }
}
