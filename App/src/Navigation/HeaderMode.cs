/*
 * Names the three header variants: Dashboard, InApp, and Hidden.
 */
namespace App.Navigation;

public enum HeaderMode
{
    Dashboard,
    InApp,
    Hidden
}
