using BradeTro.Web.Services.Localization;
