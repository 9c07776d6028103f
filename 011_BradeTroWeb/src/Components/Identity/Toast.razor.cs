/*
 * Renders an empty, fixed, top-right container and, after the first render, defines
 * window.toastService through a JS eval call. Each window.toastService.show(type, title, message)
 * call appends a toast to that container; nothing in this class calls show. Each toast loses its
 * show class after 5000 ms and is removed from the DOM 300 ms after that.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BradeTro.Web.Components.Identity;

/// <summary>
/// Toast notification for success/error messages.
/// </summary>
public class Toast : ComponentBase
{
   [Inject]
   private IJSRuntime JS { get; set; } = default!;

   protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
   {
      // show looks this element up by id on every call and returns silently if it is absent, for
      // example after this component has been removed.
      __builder.AddMarkupContent(0, "<div id=\"toast-container\" class=\"toast-container position-fixed top-0 end-0 p-3\" style=\"z-index: 9999;\"></div>");
   }

   /// <summary>
   /// The script runs only after the first render, so the container already exists in the DOM when
   /// toastService is defined.
   /// </summary>
   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      // Guarded by firstRender so each instance assigns window.toastService once. Any type other
      // than success, error, warning or info gets bg-secondary, and title and message are placed
      // into the toast HTML as given.
      if (firstRender)
      {
         // Initialize toast container in JS
         await JS.InvokeVoidAsync("eval", @"
                window.toastService = {
                    show: function(type, title, message) {
                        const container = document.getElementById('toast-container');
                        if (!container) return;

                        const toast = document.createElement('div');
                        toast.className = 'toast show';
                        toast.setAttribute('role', 'alert');

                        const bgColor = {
                            'success': 'bg-success',
                            'error': 'bg-danger',
                            'warning': 'bg-warning',
                            'info': 'bg-info'
                        }[type] || 'bg-secondary';

                        toast.innerHTML = `
                            <div class='toast-header ${bgColor} text-white'>
                                <strong class='me-auto'>${title}</strong>
                                <button type='button' class='btn-close btn-close-white' data-bs-dismiss='toast'></button>
                            </div>
                            <div class='toast-body bg-white'>
                                ${message}
                            </div>
                        `;

                        container.appendChild(toast);

                        setTimeout(() => {
                            toast.classList.remove('show');
                            setTimeout(() => toast.remove(), 300);
                        }, 5000);
                    }
                };
            ");
      }
   }
}
