/*
 * Gathers the namespace imports used across the Pages namespace, along with the
 * ApplicationUserRole and AppModels aliases. The global:: prefix makes the Components and
 * Services.Core names resolve from the root namespace.
 */
namespace BradeTro.Web.Pages;

using BradeTro.Web;
using BradeTro.Web.Pages;
using BradeTro.Web.Pages.Shared;
using BradeTro.Web.Services;
using BradeTro.Web.Services.Apps;
using BradeTro.Web.Services.Identity;
using BradeTro.Web.Services.Localization;
using BradeTro.Web.Services.Portal;
using BradeTro.Web.Services.Widgets;
using BradeTro.Web.Shared;
using BradeTro.Web.Validation;
using ApplicationUserRole = MelneVex.Identity.Domain.UserRoles.ValueObjects.ApplicationRole;
using AppModels = MelneVex.Platform.Domain.Models;
using Blazored.SessionStorage;
using Blazored.LocalStorage;
using global::BradeTro.Web.Components;
using global::BradeTro.Web.Services.Core;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Extensions;

/// <summary>
/// An empty class whose only role is to give the file a type.
/// </summary>
public class _Imports
{
}
