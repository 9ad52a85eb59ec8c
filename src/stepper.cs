/*
 * Moves two motors through an RTG_Interface opened on the legacy USB link: a rotary axis at 12800
 * steps per turn and a linear axis at 20 steps per mm. Each move turns a signed amount into a
 * direction flag (0 for negative, 1 otherwise) and a positive count, waits 1.5 s, then sends one
 * step command. The constructor drops the interface if opening fails, so callers check
 * stepper_active before moving; otherwise the move throws on a null reference.
 */
using System;
using System.Threading;

namespace Apollo {
    public class stepper {
        /*
        stepper(1)
        20 steps / mm
        1mm = 20 steps <- i.e. what we want for hand-held
        stepper(2) 
        360 deg rotation = 12800 steps
        */
        RTG_Interface lm_stepper;
        public stepper() {
            lm_stepper = new RTG_Interface();
            if (lm_stepper.initialize_interface((int)RTG_ENUM.RTG_USB_LEGACY) != 0)
                lm_stepper = null;
        }

        public Boolean stepper_active() {
            if (lm_stepper == null)
                return false;
            return true;
        }
        public void rotate_stepper_deg(Double deg) {
            String stepper_string;

            // The cast truncates toward zero: 1° gives 35.55, sent as 35 steps, and 90° gives
            // 3200.
            Int32 steps = (Int32)((deg * 12800) / 360);


            if (deg < 0) {
                steps = -steps;
                stepper_string = "step rotate 0 " + steps + "\n";
            }
            else
                stepper_string = "step rotate 1 " + steps + "\n";

            Thread.Sleep(1500);
            lm_stepper.send_generic_rtgom_command_no_delay(stepper_string);
        }
        public void rotate_stepper_steps(Int32 steps) {
            String stepper_string;

            if (steps < 0) {
                steps = -steps;
                stepper_string = "step rotate 0 " + steps + "\n";
            } else
                stepper_string = "step rotate 1 " + steps + "\n";

            Thread.Sleep(1500);
            lm_stepper.send_generic_rtgom_command_no_delay(stepper_string);
        }
        public void linear_stepper_mm(Double mm) {
            String stepper_string;

            // Also truncated: 0.07 mm gives 1.4, sent as 1 step.
            Int32 steps = (Int32)(mm * 20);


            if (mm < 0) {
                steps = -steps;
                stepper_string = "step linear 0 " + steps + "\n";
            } else
                stepper_string = "step linear 1 " + steps + "\n";

            Thread.Sleep(1500);
            lm_stepper.send_generic_rtgom_command_no_delay(stepper_string);
        }
        public void linear_stepper_steps(Int32 steps) {
            String stepper_string;

            if (steps < 0) {
                steps = -steps;
                stepper_string = "step linear 0 " + steps + "\n";
            } else
                stepper_string = "step linear 1 " + steps + "\n";

            Thread.Sleep(1500);
            lm_stepper.send_generic_rtgom_command_no_delay(stepper_string);
        }
    }

}
