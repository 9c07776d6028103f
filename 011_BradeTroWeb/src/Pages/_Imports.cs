/*
 * Gathers the namespace imports used across the Pages namespace. The global:: prefix makes the
 * Components names resolve from the root namespace.
 */
namespace BradeTro.Web.Pages;

using BradeTro.Web;
using BradeTro.Web.Pages;
using BradeTro.Web.Services;
using BradeTro.Web.Services.Identity;
using BradeTro.Web.Services.Portal;
using Blazored.LocalStorage;
using global::BradeTro.Web.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

/// <summary>
/// An empty class whose only role is to give the file a type.
/// </summary>
public class _Imports
{
}
