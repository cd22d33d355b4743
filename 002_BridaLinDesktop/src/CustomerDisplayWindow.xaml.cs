using System.Windows;
using BridaLin.Core.Peripherals;

namespace BridaLin.Desktop;

/// <summary>
/// Tela do visor do cliente — o segundo monitor que o cliente enxerga enquanto o caixa registra.
/// Mostra as linhas do item atual, o total e o troco.
/// </summary>
public partial class CustomerDisplayWindow : Window
{
    private readonly PeripheralService _peripheralService;

    public CustomerDisplayWindow(PeripheralService peripheralService)
    {
        InitializeComponent();
        _peripheralService = peripheralService;
        _peripheralService.CustomerDisplayChanged += OnDisplayChanged;
        // Applies the state current at load time, so the display shows the sale in progress
        // instead of staying blank until the next change.
        Loaded += (_, _) => ApplyState(_peripheralService.CurrentDisplayState);
        // Unsubscribing on close stops the service from holding the closed window and invoking on
        // its dispatcher.
        Closed += (_, _) => _peripheralService.CustomerDisplayChanged -= OnDisplayChanged;
    }

    private void OnDisplayChanged(CustomerDisplayState state)
    {
        // O serviço de periférico pode notificar de fora do dispatcher da UI.
        Dispatcher.Invoke(() => ApplyState(state));
    }

    private void ApplyState(CustomerDisplayState state)
    {
        TxtLine1.Text = state.Line1;
        TxtLine2.Text = state.Line2;
        TxtTotal.Text = state.TotalDisplay ?? "R$ 0,00";
        TxtChange.Text = state.ChangeDisplay ?? "R$ 0,00";
    }
}
