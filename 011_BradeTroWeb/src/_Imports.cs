/*
 * Root imports of the web project. Its only using named BradeTro.Web.Services.Localization, a
 * namespace that holds nothing (the localization contract is BradeTro.Web.Services.Portal's
 * ILocalizationService), so the using went.
 */
