namespace VelvoLia;

public partial class RoomCodeDialog
{
    public RoomCodeDialog(string roomCode)
    {
        InitializeComponent();
        // The current code is selected so typing replaces it; on a first start it is empty.
        TxtRoomCode.Text = roomCode;
        TxtRoomCode.SelectAll();
    }

    public string RoomCode { get; private set; } = string.Empty;

    private void OkButton_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        // Trimmed like the saved code in LoadSavedRoomCode, and checked by the same rule.
        var roomCode = TxtRoomCode.Text.Trim();
        if (!MainWindow.IsRoomCode(roomCode))
        {
            // The dialog stays open so the code can be corrected.
            TxtError.Text = "Mã lớp học gồm đúng 6 chữ số (0–9).";
            TxtRoomCode.SelectAll();
            TxtRoomCode.Focus();
            return;
        }

        RoomCode = roomCode;
        DialogResult = true;
    }
}
