/*
 * Names which flight-simulator release is in use, or Unknown.
 */
namespace PanelManager.Sim {
    public enum SimVariant { Unknown, Fs2020, Fs2024 }
}
