namespace SELNOLIA.Desktop.Controls;
public enum MiniSelnoliaMood{Success,Error,Warning,Info,Password,Security,Activation,Backup,Recovery,Technical,Critical,Update,AiReady,AiThinking,AiAnswer,AiNeedsInfo,Birthday,NetworkConnectionError,
    // Nombres usados por pantallas: comparten el cuadro de la mascota del estado equivalente.
    AiAnswered=AiAnswer,AlertaCritica=Critical,AlertaNueva=Warning,Normal=Success,Idle=Info,Gestion=Info}
