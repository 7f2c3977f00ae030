/*
 * Offers signed-in users a POST endpoint that merges one timeline into the server tag timeline,
 * turning the service's known failures into HTTP results.
 */
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
	[Route("ui-api/myTimelines")]
	[Authorize]
	public class MyTimelinesController : Controller
	{
		private readonly MyTimelinesControllerService _myTimelinesControllerService;

		public MyTimelinesController(MyTimelinesControllerService myTimelinesControllerService)
		{
			_myTimelinesControllerService = myTimelinesControllerService;
		}

		/// <summary>
		/// A missing timeline gives 404 and a refused merge 400, each with the service's message.
		/// </summary>
		[HttpPost, Route("merge")]
		public async Task<IActionResult> Merge(string timelineKey, CancellationToken cancellationToken)
		{
			try
			{
				// timelineKey is bound from the query string or form; exceptions other than the
				// two caught below propagate unchanged.
				await _myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
				return Ok();
			}
			catch (NotFoundException e)
			{
				return NotFound(e.Message);
			}
			catch (OperationValidationException e)
			{
				return BadRequest(e.Message);
			}
		}
	}
}
