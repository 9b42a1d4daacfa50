/*
 * Enumerates language codes for translated text, some plain and some with a region suffix such as
 * enGB and frCA.
 */
namespace Zenvatix.SimplSharp.BluOS
{
    internal enum TransLanguage
    {
        en,

        enGB,

        enUS,

        zh,

        cz,

        da,

        nl,

        fi,

        frFR,

        frCA,

        de,

        hu,

        it,

        ja,

        ko,

        pl,

        pt,

        ru,

        sk,

        es,

        sv,
    }
}
