/*
 * Sets ContentTemplate from SelectTemplate each time the content changes; subclasses supply the
 * choice, and the base version returns null, clearing the template.
 */
using System.Windows;
using System.Windows.Controls;

namespace PhotoBeamer {

	public abstract class DataTemplateSelector : ContentControl {
		public virtual DataTemplate SelectTemplate(object item, DependencyObject container) {
			return null;
		}
		
		protected override void OnContentChanged(object oldContent, object newContent) {
			base.OnContentChanged(oldContent, newContent);
			
			ContentTemplate = SelectTemplate(newContent, this);
		}
	}
}
