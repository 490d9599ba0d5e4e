/*
 * A WPF user control for entering a time of day with hour, minute and am/pm combo boxes, shown as
 * a read-only text block while the mouse is away. The Time getter joins the three combo texts and
 * parses them, while the setter turns a 24-hour value into 12-hour text for the combos and the
 * text block. Each selection handler clamps or normalizes its own combo's text. Mouse enter and
 * mouse down show the combos, and mouse leave hides them and refreshes the text from Time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace Wpf.Controls
{
	/// <summary>
	/// Interaction logic for timePicker.xaml
	/// </summary>

	public partial class timePicker : System.Windows.Controls.UserControl
	{
		public timePicker()
		{
			this.InitializeComponent();
		}

                public DateTime Time {
                    get {
                        // If the combos can't be parsed, this yields the default DateTime instead
                        // of throwing.
                        DateTime dt = toDateTime(combo_hr.Text, combo_min.Text, combo_ampm.Text);
                        return dt;

                    }
                    set {

                          // Converts 24-hour to 12-hour form, e.g. 13:05 gives hour 1, "pm" and
                          // minute "5" (not zero-padded); 12:xx stays 12 pm; 0:30 becomes 12 am.
                          string ampm = "am";
                          int hr = value.Hour;
                          if (hr >= 12) {
                                ampm = "pm";
                                if (hr > 12) hr = hr - 12;
                          }
                          if (hr == 0) hr = 12;
                          int min = value.Minute;
                          

                          combo_ampm.Text = ampm;
                          combo_hr.Text = hr.ToString();
                          combo_min.Text = min.ToString();

                          // Sets the display text straight from the value given, not from the
                          // parsed combos.
                          this.textBlock_time.Text = value.ToLongTimeString();


                    }
                }


                private void combo_hr_SelectionChanged(object sender, SelectionChangedEventArgs e)
                {
                          string str = this.combo_hr.Text;
                          // Text that isn't a number becomes 0 here, so the clamp below turns it
                          // into 1.
                          int val = toInt(str);
                          if (val > 12)  val = 12;
                          if (val < 1)   val = 1;
                          this.combo_hr.Text = val.ToString();
                }

                private void combo_min_SelectionChanged(object sender, SelectionChangedEventArgs e)
                {
                          string str = this.combo_min.Text;
                          int val = toInt(str);
                          // Limits minutes to 0–59; a non-numeric entry ends up as 0.
                          if (val > 59)  val = 59;
                          if (val < 0)   val = 0;
                          this.combo_min.Text = val.ToString();
                }

                private void combo_ampm_SelectionChanged(object sender, SelectionChangedEventArgs e)
                {
                          string str = this.combo_ampm.Text.ToLower();
                          // The text is lowercased first, so "PM" is written back as "pm";
                          // anything other than am or pm falls back to "am".
                          if (str == "pm" || str == "am")
                          {
                              this.combo_ampm.Text = str;
                          }
                          else
                          {
                              this.combo_ampm.Text = "am";
                          }
                }

                /// <summary>
                /// Any conversion failure returns 0, leaving range checks to the callers.
                /// </summary>
                private int toInt(string str) {
                          try {
                            return Convert.ToInt32(str);
                          }
                          catch {
                            return 0;
                          }
                }

                private DateTime toDateTime(string hr, string min, string ampm){
                          try {
                              // Builds text such as "7:5 pm"; since the text holds only a time,
                              // Parse fills in the current date.
                              string str = hr + ":" + min + " " + ampm;
                              return DateTime.Parse(str);
                          }
                          catch {
                              return new DateTime();
                          }
                }

                private void hideEdit(){
                          this.combo_min.Visibility = System.Windows.Visibility.Hidden;
                          this.combo_hr.Visibility = System.Windows.Visibility.Hidden;
                          this.combo_ampm.Visibility = System.Windows.Visibility.Hidden;

                          this.textBlock_time.Visibility = System.Windows.Visibility.Visible;
                          // Reads Time from the combos, so what the user picked becomes the
                          // displayed text when editing ends.
                          this.textBlock_time.Text = Time.ToLongTimeString();

                }

                private void showEdit() {
                          this.combo_min.Visibility = System.Windows.Visibility.Visible;
                          this.combo_hr.Visibility = System.Windows.Visibility.Visible;
                          this.combo_ampm.Visibility = System.Windows.Visibility.Visible;

                          // Hidden rather than Collapsed, so the layout keeps the text block's
                          // space while the combos are shown.
                          this.textBlock_time.Visibility = System.Windows.Visibility.Hidden;

                }

                private void UserControl_MouseLeave(object sender, MouseEventArgs e)
                {
                    hideEdit();
                }

                private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
                {
                    showEdit();
                }

                private void UserControl_MouseEnter(object sender, MouseEventArgs e)
                {
                    showEdit();
                }

	}
}
