// Stand-in for the game (Il2CppScheduleOne.Money, .Economy, .Quests): the bank and cash balances, customers and their deal contracts.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Quests;

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float onlineBalance;
        public float cashBalance;

        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note) =>
            onlineBalance += _unit_Amount * _quantity;

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) => cashBalance += change;
    }
}

namespace Il2CppScheduleOne.Quests
{
    public class Contract : UnityEngine.MonoBehaviour
    {
        public float Payment;
        public bool Completed;
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer : UnityEngine.MonoBehaviour
    {
        // A handover completes the contract once; a player handing over is paid its price in cash.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHandover(Contract contract, Il2CppSystem.Collections.Generic.List<ItemInstance> items, bool handoverByPlayer)
        {
            if (contract == null || contract.Completed) return;
            contract.Completed = true;
            var money = Il2CppScheduleOne.Money.MoneyManager.Instance;
            if (handoverByPlayer && money != null) money.ChangeCashBalance(contract.Payment);
        }
    }
}
