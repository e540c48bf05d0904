namespace SELNOLIA.Desktop.Controls;
public enum MiniSelnoliaMood{Success,Error,Warning,Info,Password,Security,Activation,Backup,Recovery,Technical,Critical,Update,AiReady,AiThinking,AiAnswer,AiNeedsInfo,Birthday,NetworkConnectionError}
