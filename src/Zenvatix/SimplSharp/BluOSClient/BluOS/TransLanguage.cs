/*
 * Internal enumeration of language identifiers, each pinned to an explicit integer running
 * contiguously from 0 to 20.
 */
namespace Zenvatix.SimplSharp.BluOSClient.BluOS
{
    internal enum TransLanguage
    {
        /// <summary>
        /// Because every value is written out, reordering or inserting members never shifts
        /// existing numbers.
        /// </summary>
        en = 0,
        enGB = 1,
        enUS = 2,
        zh = 3,
        cz = 4,
        da = 5,
        nl = 6,
        fi = 7,
        frFR = 8,
        frCA = 9,
        de = 10,
        hu = 11,
        it = 12,
        ja = 13,
        ko = 14,
        pl = 15,
        pt = 16,
        ru = 17,
        sk = 18,
        es = 19,
        sv = 20,
    };
}
