namespace PridaRen.Interfaces;
public interface IPelsanex
{
	/// <summary>
	/// Reloads this instance's own data; RefreshCurrentData is the call for refreshing a child from
	/// its parent.
	/// </summary>
	public void RefreshDatas();
	///<summary>Fonction pour effectuer le rafraichissement d'un poly enfant à partir d'un poly parent</summary>
	public void RefreshCurrentData(IPelsanex childPelsanex);
	///<summary>Fonction relancer l'upgrade du menu Créer</summary>
	public void RefreshCPmnu();
}
