/*
 * Names the STM32C0 family groups an algo can target, each with a display Description; values run
 * 1 to 9 with no zero member, and the STM32C051 algo picks STM32C05x.
 */
using System.ComponentModel;

namespace AlgoStmSTM32C0
{
    public enum AlgoTypeSTM32C0
    {
        [Description("STM32C01x")]
        STM32C01x = 1,

        [Description("STM32C02x")]
        STM32C02x = 2,

        [Description("STM32C03x")]
        STM32C03x = 3,

        [Description("STM32C04x")]
        STM32C04x = 4,

        [Description("STM32C05x")]
        STM32C05x = 5,

        [Description("STM32C06x")]
        STM32C06x = 6,

        [Description("STM32C07x")]
        STM32C07x = 7,

        [Description("STM32C08x")]
        STM32C08x = 8,

        [Description("STM32C09x")]
        STM32C09x = 9
    }
}
