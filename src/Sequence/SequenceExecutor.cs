namespace SpsController.Core.Sequence;

/// <summary>
/// 測試序列執行器。
/// </summary>
public class SequenceExecutor
{
    /// <summary>
    /// 步驟描述與驗證訊息的文字。
    /// </summary>
    public static class Strings
    {
        public const string StepSetValue = "設定 {0}";
        public const string StepOutputOn = "輸出開啟";
        public const string StepOutputOff = "輸出關閉";
        public const string StepWait = "等待 {0} 秒";
        public const string StepWaitUntil = "等待直到 {0}";
        public const string StepReadRecord = "讀取記錄";
        public const string StepReadRecordNote = "讀取記錄（{0}）";
        public const string StepConditionalJump = "若 {0} 則跳至步驟 {1}，否則{2}";
        public const string StepNextStep = "執行下一步";
        public const string StepJumpToStep = "跳至步驟 {0}";
        public const string VarVoltage = "電壓";
        public const string VarCurrent = "電流";
        public const string VarPower = "功率";
        public const string ValNoSteps = "序列沒有任何步驟";
        public const string ValMissingJumpCondition = "步驟 {0}：條件跳轉缺少判斷條件";
        public const string ValJumpTargetNotFound = "步驟 {0}：跳轉目標步驟 {1} 不存在";
        public const string ValMissingWaitCondition = "步驟 {0}：條件等待缺少等待條件";
        public const string ValSetValueEmpty = "步驟 {0}：設定值步驟未設定電壓或電流";
    }
}
