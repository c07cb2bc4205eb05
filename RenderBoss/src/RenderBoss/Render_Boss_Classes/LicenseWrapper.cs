/*
 * Pairs a License payload with an includeMain flag that starts false.
 */
namespace RenderBoss.Render_Boss_Classes
{
    class LicenseWrapper
    {
        License payload;
        bool includeMain = false;
    }
}
