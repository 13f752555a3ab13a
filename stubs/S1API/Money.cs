// Stand-in for S1API (modding API): Money, which reads and changes the game's MoneyManager balances.
using Il2CppScheduleOne.Money;

namespace S1API.Money
{
    public static class Money
    {
        public static float GetOnlineBalance() => MoneyManager.Instance != null ? MoneyManager.Instance.onlineBalance : 0f;
        public static float GetCashBalance() => MoneyManager.Instance != null ? MoneyManager.Instance.cashBalance : 0f;

        public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote) =>
            MoneyManager.Instance?.CreateOnlineTransaction(transactionName, unitAmount, quantity, transactionNote);

        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false) =>
            MoneyManager.Instance?.ChangeCashBalance(amount, visualizeChange, playCashSound);
    }
}
