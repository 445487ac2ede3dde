/*
 * Keeps an icon template name in step with a site's lamella status and recorded positions. The
 * constructor subscribes to the parameters' change notifications and computes the icon once. After
 * that, only changes to the eucentric position, lamella position or lamella status trigger a
 * recompute. The IconTemplate setter notifies listeners only when the name actually changes.
 */
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Maps.Plugins.ViewModels;
using Plugin.Cryo.AutoTemBridge.Interfaces;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.Cryo.ViewModels
{

  public class SiteIconViewModel : ViewModelBase
  {

    #region PRIVATE MEMBER VARIABLES

    private SiteParameters cryoParameters;

    private string iconTemplate;

    #endregion

    #region CONSTRUCTOR AND INITIALIZATION

    public SiteIconViewModel( SiteParameters cryoParameters )
    {
      this.cryoParameters = cryoParameters;
      cryoParameters.PropertyChanged += CryoParameters_PropertyChanged;
      // Run after subscribing so the icon reflects the current values immediately, not just after
      // the first change.
      SetIcon();
    }

    #endregion

    #region PROPERTIES

    public string IconTemplate
    {
      get { return iconTemplate; }
      set
      {
        // Skips redundant notifications when a recompute gives the same name, e.g. Success
        // changing to NotExecuted with a lamella position set stays "stage_green".
        if ( iconTemplate != value )
        {
          iconTemplate = value;
          OnPropertyChanged( nameof( IconTemplate ) );
        }
      }
    }


    #endregion

    #region PRIVATE HELPERS


    private void CryoParameters_PropertyChanged( object sender, PropertyChangedEventArgs e )
    {
      if ( ( e.PropertyName == nameof( SiteParameters.EucentricPosition ) ) ||
        ( e.PropertyName == nameof( SiteParameters.LamellaPosition ) ) ||
        ( e.PropertyName == nameof( SiteParameters.LamellaStatus ) ) )
      {
        SetIcon();
      }
    }


    private void SetIcon()
    {
      switch ( cryoParameters.LamellaStatus ) 
      {
        case ELamellaStatus.NotExecuted:
            // Before execution, a lamella position outranks a eucentric one: both set gives green,
            // only eucentric gives orange, neither gives gray.
            if( !cryoParameters.LamellaPosition.IsEmpty)
            {
              IconTemplate = "stage_green";
            }
            else if (!cryoParameters.EucentricPosition.IsEmpty)
            {
                IconTemplate = "stage_orange";
            }
            else
            {
                IconTemplate = "stage_gray";
            }
            break;
        case ELamellaStatus.InProcess:
            IconTemplate = "stage_orange";
            break;
        case ELamellaStatus.Success:
            IconTemplate = "stage_green";
            break;
        case ELamellaStatus.Failed:
            IconTemplate = "stage_red";
            break;
        case ELamellaStatus.Inconsistent:
            IconTemplate = "stage_gray";
            break;
        // Any status not listed above falls back to gray, as Inconsistent does.
        default:
            IconTemplate = "stage_gray";
            break;
      }
    }

    #endregion

  }
}
