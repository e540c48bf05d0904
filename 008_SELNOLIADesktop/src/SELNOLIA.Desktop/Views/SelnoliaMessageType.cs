/*
 * Four message kinds passed to SelnoliaMessageBox.Show, such as Success or Warning.
 */
namespace SELNOLIA.Desktop.Views;

public enum SelnoliaMessageType { Success, Error, Warning, Info }
